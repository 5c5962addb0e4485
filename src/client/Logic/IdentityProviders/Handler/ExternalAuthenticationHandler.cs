using System;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Opens the pages of external identity providers. By default the UI opens them in the system browser;
    /// platforms with their own way override <see cref="Open"/>.
    /// </summary>
    public class ExternalAuthenticationHandler
    {
        public StatusProvider? StatusProvider { get; set; }

        public virtual void Open(string url, Guid? liveAppInstance)
        {
            var actionCenter = StatusProvider?.ActionCenter;
            if (actionCenter == null)
            {
                Log.Warn("No session to open the page of the identity provider.");
                return;
            }

            Log.Info("Opening the page of the identity provider.");
            actionCenter.SendSamlLink(url, liveAppInstance);
        }
    }
}
