namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
/// <summary>
/// Simple contract to respond to a user action based on user action id
/// </summary>
public class RespondGenericContract : UserActionContract
{
    //no need for properties
}
