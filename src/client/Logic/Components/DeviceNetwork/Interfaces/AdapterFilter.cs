namespace Shared.DeviceNetwork
{
    /// <summary>
    /// Both methods take only the adapter name, so two adapters with the same name always get the
    /// same answer.
    /// </summary>
    public interface IAdapterFilter
    {
        /// <summary>
        /// Determines whether routes for given adapter must be excluded, i.e. not handled by the VPN.
        /// </summary>
        bool Exclude(string adapterName);

        /// <summary>
        /// Determines whether adapter (i.e. connection) is ours or not.
        /// </summary>
        bool IsOwnAdapter(string adapterName);
    }
}
