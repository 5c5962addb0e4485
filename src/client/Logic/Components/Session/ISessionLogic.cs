/*
 * Session contract that exposes connection status, the action center, the profile, client
 * settings, help URL and suspension state, along with settable unavailability and retry markers.
 * ProcessAsync and EvaluateIdleTimeoutAsync take a Time value from the caller rather than reading
 * a clock, so timing is driven from outside. The remaining methods suspend, resume, log out, react
 * to profile changes, and prepare or discard internal state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Session
{
    public interface ISessionLogic
    {
        ConnectionStatus ConnectionStatus { get; }

        IActionCenter ActionCenter { get; }

        SessionDetailsHandler SessionDetailsHandler { get; }

        bool IsSuspended { get; }

        Profile Profile { get; }

        DateTimeOffset UnavailableAt { get; set; }

        /// <summary>
        /// Nullable, so the session may hold no retry Guid at all.
        /// </summary>
        Guid? RetryGuid { get; set; }

        ControllerDefinedClientSettings ClientSettings { get; }

        string HelpUrl { get; }

        LogicStatus Status { get; }

        /// <summary>
        /// Declared as a plain method, so the interface does not extend IDisposable, and a using
        /// statement cannot take an ISessionLogic-typed value directly.
        /// </summary>
        void Dispose();

        Task SuspendAsync(bool byPolicy = false);

        void Resume();

        void PortalBannerShown();

        /// <summary>
        /// Receives the profile work as a Func&lt;Task&gt; instead of a finished task, so the
        /// implementation decides when, and whether, it runs.
        /// </summary>
        Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration);

        void AbortPendingUserActions(Type type);

        /// <summary>
        /// Returns the nested SessionLogic.ConnectedSitesStatus type, which ties this interface to
        /// the SessionLogic class.
        /// </summary>
        SessionLogic.ConnectedSitesStatus GetConnectedSites();

        Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime);

        void Logout(bool removeCredentials, ErrorMessage errorMessage = null);

        /// <summary>
        /// The result is a nullable bool, which allows three outcomes: true, false or null. The
        /// CancellationToken lets the caller stop the check.
        /// </summary>
        Task<bool?> IsControllerReachable(CancellationToken cancellationToken);

        void HandleConnectionStatusChanged();

        Task ProcessAsync(Time currentTime);

        Task PrepareStateAsync(IInternalState internalState);

        void DiscardState(IInternalState internalState);

        void LogExtraInfo(string systemTempDir);

        void ClearLoginErrorMessage();

        bool IsLicenseExpiredErrorMessage();

        void ResetAllSitesDownTimeStamp();
    }
}
