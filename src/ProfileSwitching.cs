using System.Runtime.Serialization;

namespace Shared.Client.Logic
{
    public delegate void StartProfileSwitchDelegate();
    public delegate void FinishProfileSwitchDelegate();
}

namespace Shared.Client.App
{
    public enum ProfileSwitching
    {
        [EnumMember(Value = "SWITCHING")]
        Switching,
        [EnumMember(Value = "DONE")]
        Done
    }
}
