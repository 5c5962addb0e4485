namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Both delegates take the same single string but are distinct types, so an instance of one
    /// cannot be passed where the other is expected without wrapping.
    /// </summary>
    public delegate void VpndConnectedDelegate(string siteId);

    public delegate void VpndDisconnectedDelegate(string siteId);
}
