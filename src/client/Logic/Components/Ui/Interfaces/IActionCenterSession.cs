/*
 * Extends the consumer contract with commands: trigger or cancel an app, activate or deactivate an
 * action by id, send current state, SAML or web links, cancel auto-login, and confirm the message
 * of the day.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public interface IActionCenterSession : IActionCenterConsumer
    {
        void AppTriggered(string id);

        void AppCancelled(string id);

        void ActivateAction(string id);

        void DeactivateAction(string id);

        void SendCurrentState();

        void SendSamlLink(string url, System.Guid? liveAppInstance);

        void SendWeblink(string url);

        void CancelAutoLogin();

        void ConfirmMessageOfTheDay(string contractId, bool hideMessage);
    }
}
