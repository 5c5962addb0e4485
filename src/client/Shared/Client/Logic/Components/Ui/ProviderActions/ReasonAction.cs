/*
 * User action asking the user for a reason; the entered text goes into Reason, and ToString lists
 * it together with the claims suffix and the message.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class ReasonAction : UserAction
{
    public ReasonAction(string id, string claimsSuffix, string message, string source, string groupId)
        : base(id, message, source, groupId)
    {
        ClaimsSuffix = claimsSuffix;
    }

    public string ClaimsSuffix { get; }

    public string Reason { get; set; }

    public override string ToString()
    {
        return $"ClaimsSuffix: {ClaimsSuffix}, Message: {Message}, Reason: {Reason}";
    }

    public override string Type => "reason";
}
