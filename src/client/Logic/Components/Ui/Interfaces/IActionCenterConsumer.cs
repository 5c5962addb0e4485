/*
 * Read side of the action center. Events announce pending action updates, SAML links, web links
 * and state sends. The members return the pending actions, the shortcut store, or a user action
 * looked up by its string id.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public delegate void PendingConsumerActionsUpdatedDelegate();
    /// <summary>
    /// instance is a nullable Guid, so a SAML link may carry no instance at all.
    /// </summary>
    public delegate void SamlLinkDelegate(string url, System.Guid? instance);
    public delegate void WeblinkActivatedDelegate(string url);

    public interface IActionCenterConsumer
    {
        event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        event SamlLinkDelegate OnSendSamlLink;
        event WeblinkActivatedDelegate OnSendWeblink;
        event SendCurrentStateDelegate OnSendCurrentState;

        AppShortcutStore AppShortcutStore { get; }

        List<IAction> GetPendingConsumerActions();

        IUserAction GetUserActionFromId(string id);
    }
}
