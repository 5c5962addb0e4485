namespace Shared.Client
{
    /// <summary>
    /// Static class containing different constant values used through out the client.
    /// </summary>
    public static class ClientConstants
    {
        /// <summary>
        /// Product name that used in UI and logs
        /// <note>
        /// This generic name is not used throughout the code, UX want to easy change this to another product name soon.
        /// </note>
        /// </summary>
        public const string ProductName = "Evsatix SDP";

        /// <summary>
        /// Static name for sites configuration
        /// </summary>
        public const string SiteConfigStaticId = "staticid";
    
        /// <summary>
        /// The length I fetch from the left side
        /// </summary>
        public const int LeftSpaLength = 4;

        /// <summary>
        /// The placeholder to use between the two Spa Hashes
        /// </summary>
        public const string SpaPlaceHolder = "...";
    }
}
