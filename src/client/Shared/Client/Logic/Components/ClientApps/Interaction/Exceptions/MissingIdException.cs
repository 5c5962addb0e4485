/*
 * Exception raised when a client app ID cannot be resolved.
 */
using System;

namespace Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;

public class MissingIdException(string message) : Exception(message);
