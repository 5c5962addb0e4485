using System.Runtime.Serialization;

namespace Shared.Client.App
{
    /// <summary>
    /// Describes the state in terms of ON/OFF
    /// </summary>
    public enum Toggle
    {
        /// <summary>
        /// Element should be shown.
        /// </summary>
        Show,
       
        /// <summary>
        /// Element is turned ON
        /// </summary>
        [EnumMember(Value = "ENABLED")]
        Enabled,

        /// <summary>
        /// Element is turned OFF.
        /// </summary>
        [EnumMember(Value = "DISABLED")]
        Disabled
    }
}
