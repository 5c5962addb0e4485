/*
 * User action with a fixed id and no message or source, typed profileConfigurationUpdate.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class ProfileConfigurationUpdateAction : UserAction
{
    private const string FixedId = "profile-configuration-update";

    public ProfileConfigurationUpdateAction()
        : base(FixedId, null, null)
    {
    }

    public override string Type => "profileConfigurationUpdate";
}
