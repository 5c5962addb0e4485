/*
 * Defines the kinds of control channel action, and an action interface that exposes its kind.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

public enum ControlChannelType
{
    DisplayMessage,
    Otp,
    OtpWithError,
    OtpWithSeed,
    Reason,
    RenewPassword,
    Renewal,
    Revocation,
    SessionRemoved
}

public interface IControlChannelAction
{
    ControlChannelType Type { get; }
}
