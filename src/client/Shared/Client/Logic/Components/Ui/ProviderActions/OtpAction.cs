/*
 * A multi-factor prompt shown to the user, carrying its remedy properties, the code, PIN or push
 * details it needs, and an optional push task. The base class receives the remedy properties'
 * DisplayName as its source, and the prompt starts in the Initializing state.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class OtpAction : UserAction
{
    public OtpAction(string id,
        string message,
        RemedyProperties remedyProperties,
        string groupId,
        bool isRenewal)
        : base(id, message, remedyProperties.DisplayName, groupId)
    {
        IsRenewal = isRenewal;
        RemedyProperties = remedyProperties;
        // Keeps the message as it was constructed, since Message itself is settable on the base
        // class.
        OriginalMessage = message;
        Initializing = true;
    }

    public RemedyProperties RemedyProperties { get; }
    public string OriginalMessage { get; }
    public bool IsRenewal { get; }

    public string InputType { get; set; }
    public string Secret { get; set; }
    public string Barcode { get; set; }
    public string OtpUrl { get; set; }
    public string RadiusState { get; set; }
    public int Timeout { get; set; }
    public bool IsPush { get; set; }
    public bool IsFido2 { get; set; }
    public bool Fido2PinRequired { get; set; }
    public bool SendPassword { get; set; }
    public PushOtpTask PushTask { get; set; }
    public ErrorMessage ExtraErrorMessage { get; set; }

    public string Fido2Pin { get; set; }

    public string Otp { get; set; }

    public override string ToString()
    {
        return $"Message: {Message}, RemedyProperties: {RemedyProperties}, RadiusState: {RadiusState}";
    }

    public override void RemoveErrorMessage()
    {
        base.RemoveErrorMessage();
        // Also clears the extra error message along with the base one.
        ExtraErrorMessage = null;
    }

    /// <summary>
    /// Marks any push task as canceled and, for FIDO2 prompts only, also cancels the action itself.
    /// </summary>
    public void StopTask()
    {
        if (PushTask != null)
        {
            PushTask.Canceled = true;
        }

        if (IsFido2)
        {
            Cancel();
        }
    }

    /// <summary>
    /// FIDO2 takes precedence over push: IsFido2 with Fido2PinRequired gives mfaFido2Pin, IsFido2
    /// alone gives mfaFido2, IsPush alone gives mfaPush, and anything else gives mfaCode.
    /// </summary>
    public override string Type => IsFido2 ? Fido2PinRequired ? "mfaFido2Pin" : "mfaFido2" : IsPush ? "mfaPush" : "mfaCode";
}
