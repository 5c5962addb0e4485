namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
/// <summary>
/// These are const, so other assemblies pick up changed values only after they are rebuilt.
/// </summary>
public static class EmpowerJsonRpcConstants
{
    /// <summary>
    /// Timemout for sending a json packet and reciving an answer
    /// </summary>
    public const int JsonRpcTimeout = 30000;

    /// <summary>
    /// How long whe should wait for an action to happen before declaring it impossible
    /// This is used for actions that does not send back any result like "disconnect" or
    /// "ActivateClient" and "DeactivateClient"
    /// </summary>
    public const int WaitActionTimeout = 10000;
}
