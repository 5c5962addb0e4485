/*
 * Watches the device's network state on a polling timer and raises events when it changes.
 * Initialize takes a baseline set of usable adapter addresses and subscribes to address-change
 * notifications, which pull the next check forward. Each Process call that finds the timer expired
 * compares a fresh address set against the baseline and raises OnIpAddressChange on a difference.
 * It then checks whether the trusted DNS suffix from the authorization data is present. The
 * _suspended flag records whether this instance raised OnSuspend, so OnSuspend and OnResume each
 * fire once per transition rather than on every check.
 */
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Shared.Client.Logic.Components.DeviceNetwork
{
    public class DeviceNetworkLogic(
        ITokenProvider tokenProvider,
        SiteStatusProvider siteStatusProvider,
        ISystemInformationProvider systemInformationProvider) : IDeviceNetworkLogic
    {
        // By default, check every 30s
        private readonly RetryTimer _checkDeviceNetworkRetryTimer = new(NetworkCheckFrequency, RetryTimer.Behavior.Inactive);
        /// <summary>
        /// True after this instance raised OnSuspend and until it raises OnResume; it also decides
        /// whether Process may run while the site provider reports suspension.
        /// </summary>
        private bool _suspended;
        /// <summary>
        /// Baseline address set compared in Process; it is assigned only in Initialize and on a
        /// detected change, so Initialize must run before Process or SetEquals is called on null.
        /// </summary>
        private HashSet<(string AdapterName, string IpAddress)> _adapterIps;

        /// <summary>
        /// Static, so it is shared by every instance: the last DNS-check error logged at Warn
        /// level, which lets an identical repeat drop to Debug instead of flooding the log.
        /// </summary>
        private static string? _loggedErrorMessage;
        private const int NetworkCheckFrequency = 30; // Seconds

        private NetworkChangeSubscription? _networkChangeSubscription;

        public event Suspend? OnSuspend;
        public event Resume? OnResume;
        public event IpAddressChange? OnIpAddressChange;

        public void Initialize()
        {
            // Populate initial values to avoid reporting a change during startup.
            Log.Debug("Getting initial network info.");
            _adapterIps = GetValidAdapterIps();

            Log.Info("Initial network: " + string.Join(", ", _adapterIps));
            // The subscription calls ResetTimer on each address change; the reference is kept so
            // Dispose can unsubscribe.
            _networkChangeSubscription = new NetworkChangeSubscription(ResetTimer);
        }

        private HashSet<(string AdapterName, string IpAddress)> GetValidAdapterIps()
        {
            try
            {
                // Each entry pairs the lower-cased adapter description, not its Name, with the
                // address text; the set drops duplicates.
                HashSet<(string adapterName, string ipAddress)> ips = [];
                IEnumerable<NetworkInterface> nics = systemInformationProvider.GetFilteredNetworkInterfaces();
                foreach (NetworkInterface nic in nics)
                {
                    Log.Debug($"Checking adapter {nic.Name}.");
                    string description = nic.Description.ToLower();

                    // Adapters that are not Up contribute no addresses, so taking one down shows
                    // up as a removal on the next check.
                    if (nic.OperationalStatus != OperationalStatus.Up)
                    {
                        Log.Debug($"Adapter {nic.Name} is ignored.");
                        continue;
                    }

                    foreach (UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                    {
                        Log.Debug($"Processing address {ip.Address} for adapter {nic.Name}.");

                        byte[] addressBytes = ip.Address.GetAddressBytes();
                        string addressAsString = ip.Address.ToString();

                        // The IPv4 multicast test masks the top four bits of the first byte: 224
                        // (0xE0) through 239 (0xEF) give 0xE0 and are skipped, while 240 (0xF0)
                        // gives 0xF0 and is kept.
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            // Exclude 0.*, 127.*, 169.254.*, 224.0.0.0/4, 255.255.255.255
                            if (addressAsString.StartsWith("0.")
                                || addressAsString.StartsWith("127.")
                                || addressAsString.StartsWith("169.254.")
                                || (addressAsString == "255.255.255.255")
                                || ((addressBytes[0] & 0xF0) == 0xE0)) // 224.0.0.0/4 check
                            {
                                continue;
                            }
                        }
                        else if (ip.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            // Exclude :: loopback, link-local fe80::/10 (fe80-febf), 2001::/32
                            if (addressBytes.All(x => x == 0)
                                || addressAsString == "::1"
                                || ((addressBytes[0] == 0xfe) && ((addressBytes[1] & 0xc0) == 0x80))
                                || ((addressBytes[0] == 0x20) && (addressBytes[1] == 0x01) && (addressBytes[2] == 0) && (addressBytes[3] == 0)))
                            {
                                // Link-local example: fe80 and febf both have a second byte that
                                // masks with 0xC0 to 0x80 and are skipped, while fec0 masks to
                                // 0xC0 and is kept.
                                continue;
                            }
                        }
                        else
                        {
                            // Address families other than IPv4 and IPv6 are never recorded.
                            continue;
                        }

                        ips.Add((description, addressAsString));
                    }
                }
                
                return ips;
            }
            catch (Exception ex)
            {
                // Any failure yields an empty set, which Process treats as no change; when called
                // from Initialize it becomes an empty baseline.
                Log.Warn($"GetValidAdapterIps exception: {ex}");
                return [];
            }
        }

        public void Process(Time currentTime)
        {
            // While the site provider reports a suspension this instance did not cause, Process
            // returns before the timer check, so no check runs and the timer is not restarted;
            // once this instance has suspended, checks continue so it can later resume.
            if (siteStatusProvider.Suspended && !_suspended)
            {
                return;
            }

            if (!_checkDeviceNetworkRetryTimer.HasTimedOut(currentTime)) return;

            HashSet<(string AdapterName, string IpAddress)> currentIps = GetValidAdapterIps();
            // An empty set never replaces the baseline, so if the same addresses come back
            // afterwards no event is raised.
            if (currentIps.Any() && !_adapterIps.SetEquals(currentIps)) // no ips, on going to sleep, some nic's removed
            {
                Log.Info($"Device IP address has changed.\nBefore: {string.Join(", ", _adapterIps)}\n" +
                         $"After: {string.Join(", ", currentIps)}");

                _adapterIps = currentIps;
                OnIpAddressChange?.Invoke();
            }

            // Restarted after every check that reaches this point and before the DNS test, so a
            // failing DNS lookup still waits a full interval before the next attempt.
            _checkDeviceNetworkRetryTimer.RestartTimer(currentTime);

            string? trustedDnsSuffix = tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
            Log.Debug($"Checking trusted DNS Suffix '{trustedDnsSuffix}'.");

            // Log each dns suffix we find that is NOT contained in the configured trusted DNS suffix
            bool logUntrustedSuffixes = !_suspended;

            // A lookup error returns false and counts as absent, which resumes a suspended
            // instance.
            bool dnsSuffixIsPresent = IsDnsSuffixPresent(trustedDnsSuffix, logUntrustedSuffixes);
            if (dnsSuffixIsPresent)
            {
                // Already suspended, so OnSuspend is not raised again.
                if (_suspended) return;

                Log.Info("Running on a trusted network. Suspending.");
                OnSuspend?.Invoke();
                _suspended = true;
            }
            else if (_suspended)
            {
                Log.Info("Running on an untrusted network. Resuming.");
                OnResume?.Invoke();
                _suspended = false;
            }
        }

        private bool IsDnsSuffixPresent(string? trustedDnsSuffix, bool logWhatYouFind)
        {
            try
            {
                IEnumerable<string> dnsSuffixes = systemInformationProvider.GetFilteredDnsSuffixes();
                return dnsSuffixes.ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
            }
            catch (Exception ex)
            {
                string message = $"Error when trying to check if DnsSuffix is set to verify if running in a trusted network. " +
                                 ex.Message;

                if (message != _loggedErrorMessage)
                {
                    _loggedErrorMessage = message;
                    Log.Warn(message);
                }
                else
                {
                    Log.Debug(message);
                }

                return false;
            }
        }

        public void ResetTimeout(int? addSeconds = null)
        {
            // With addSeconds null only the reset happens; a value also extends the next timeout
            // by that amount through AddTimeoutBuffer.
            _checkDeviceNetworkRetryTimer.Reset();
            if (addSeconds is { } seconds)
            {
                _checkDeviceNetworkRetryTimer.AddTimeoutBuffer(seconds);
            }
        }

        /// <summary>
        /// Callback handed to NetworkChangeSubscription in Initialize and run on each network
        /// address change.
        /// </summary>
        private void ResetTimer()
        {
            _checkDeviceNetworkRetryTimer.Reset();
            // Delay to allow the system to originally receive an IP when connecting to the network.
            _checkDeviceNetworkRetryTimer.AddTimeoutBuffer(3);
        }

        public void Dispose()
        {
            // Null-conditional because the subscription exists only after Initialize has run.
            _networkChangeSubscription?.Dispose();
        }
    }
}
