namespace Shared.Client.App
{
    /// <summary>
    /// Describes the state in terms of visibility.
    /// </summary>
    public enum ShowOrHide
    {
        /// <summary>
        /// Element should be shown
        /// </summary>
        Show,
        /// <summary>
        /// Element should be hidden.
        /// </summary>
        Hide
    }
}
