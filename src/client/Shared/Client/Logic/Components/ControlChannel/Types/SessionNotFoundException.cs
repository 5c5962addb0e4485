using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// The gateway has no session for this client (error NoSession): log in again.
/// </summary>
public class SessionNotFoundException : Exception
{
    public SessionNotFoundException() : base("The gateway has no session for this client.")
    {
    }
}
