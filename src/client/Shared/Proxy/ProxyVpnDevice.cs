/*
 * Connects a native SdpProxy engine, driven through SdpProxyWrapper, to the client's VPN device
 * contract. The constructor creates and configures the native proxy from the current OS proxy
 * settings and starts its run loop on a background thread. Deploy stores the deployment and
 * certificates, and Redeploy starts one background connect thread per site; each site that
 * connects is registered as a native gateway with its routes, after which Redeploy sets DNS
 * servers, search domains and the PAC script. Native code calls back through static delegates,
 * finding the device or site again through GCHandle pointers, to deliver control packets, report
 * closed sites (which triggers ReconnectSite), log, and publish a new PAC URL. Site status lives
 * in the shared _sites object and is pushed out through OnSiteStatusChanged, while the
 * _keepConnecting and _redeploying flags gate reconnection as Logout, Restart or Deploy tear down
 * or rebuild sites.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy
{
    public class ProxyVpnDevice : IVpnDevice
    {
        // Needed so the C# runtime doesn't GC these delegates, because C++ don't know how to "hold" a reference.
        private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;
        private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;
        private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
        private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
        private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;
        /// <summary>
        /// Static because the static ProxyPacUpdated callback shares it with the constructor; holds
        /// the OS proxy settings seen at construction, minus any leftover PAC URL of this proxy,
        /// and Logout writes them back.
        /// </summary>
        private static OsProxyConfig _currentOsProxyConfig = null;
        /// <summary>
        /// Last PAC URL reported by the native proxy; it is kept even while updates are disabled,
        /// so Redeploy can apply it afterwards.
        /// </summary>
        private static string _currentPacUrl = string.Empty;
        /// <summary>
        /// True while Redeploy connects sites and sets up DNS; during that time ProxyPacUpdated
        /// only records the URL and leaves the OS settings alone.
        /// </summary>
        private static bool _proxyPacUpdateDisabled = false;
        /// <summary>
        /// Site status table published to listeners; it is also the lock for every read or write of
        /// its Statuses.
        /// </summary>
        private readonly Sites _sites = new Sites();
        /// <summary>
        /// Connected sites keyed by site name. Only ConnectSite adds entries, after native
        /// registration, and this dictionary is the lock that also guards _abortedSites.
        /// </summary>
        private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new();

        /// <summary>
        /// Guards _redeploying so that Restart can test and set it in one step.
        /// </summary>
        private readonly object _redeployLock = new object();

        /// <summary>
        /// PAC script read from the OS settings at construction and handed to the native proxy as
        /// its current script.
        /// </summary>
        private readonly string _currentPacScript = string.Empty;
        private VpnDeployment _vpnDeployment;
        /// <summary>
        /// Last policy PAC script pushed to the native proxy; Redeploy compares against it to skip
        /// pushing an unchanged script.
        /// </summary>
        private string _enforcePacScript = string.Empty;
        private bool _redeploying;
        /// <summary>
        /// Number of sites that gave up on a certificate-class error during the current Redeploy;
        /// it lets Redeploy's wait loop end when no site can connect.
        /// </summary>
        private int _abortedSites;
        /// <summary>
        /// Handle to this instance; its IntPtr goes to the native error and close callbacks so that
        /// static code can recover the device.
        /// </summary>
        private readonly GCHandle _handle;
        private readonly IntPtr _proxyPtr;
        private readonly Thread _sdpProxyThread;
        private static IProxyAutoConfig _proxyAutoConfig;
        /// <summary>
        /// Raw deployment JSON and certificates of the last accepted Deploy, compared to skip
        /// repeated deployments.
        /// </summary>
        private string _jsonDeployment;
        private string _p12;
        private string _ca;
        private string _ip4;
        private string _ip6;
        private bool _proxyRunning = false;
        private const string _debugName = "VPN Proxy Device";

        /// <summary>
        /// Cleared by Logout to stop reconnect attempts and connect retry loops; Redeploy sets it
        /// again.
        /// </summary>
        private bool _keepConnecting = true;
        /// <summary>
        /// DNS server added only when search domains exist but no default resolver was configured.
        /// </summary>
        private const string _dnsPolicyFallbackServer = "169.254.254.169";

        public ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig = null, string listenHost = "localhost",
            ushort listenPort = 3128, ushort listenPacScriptPort = 3198, sbyte maxListenPorts = 10)
        {
            // Allocated first because its pointer is registered with the native error callback
            // below.
            _handle = GCHandle.Alloc(this);

            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            // Listening starts at listenPort, with maxListenPorts passed along; the PAC listener
            // gets its own range starting at listenPacScriptPort.
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            // The current Log.Level is passed as an int, and ProxyLog turns the native levels back
            // into LogLevel with the same cast.
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int) Log.Level);
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(_handle));
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
            _proxyRunning = false;

            // Falls back to NullProxyAutoConfig when none is given, so later calls need no null
            // check.
            _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
            _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();

            if (_currentOsProxyConfig.AutoConfigUrl.StartsWith($"http://{listenHost}:") &&
                _currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
            {
                _currentOsProxyConfig.AutoConfigUrl = "";
                _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }

            _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

            // An upstream default proxy is set only when the HTTP proxy is enabled and is the only
            // configured proxy.
            if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
            {
                Log.Info("Setting default proxy to use: " + _currentOsProxyConfig.HttpProxy.Server + ":" +
                         _currentOsProxyConfig.HttpProxy.Port);
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr,
                    _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
            }

            if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
            {
                // ProxyOverride is a semicolon list, and each entry except '<local>' is passed as
                // a no-proxy pattern; for example, '*.corp;<local>' adds only '*.corp'.
                var hosts = _currentOsProxyConfig.ProxyOverride.Split(';');
                foreach (var host in hosts)
                {
                    if (host != "<local>")
                    {
                        Log.Info("Not using any proxy for hostnames or IPs matching: " + host);
                        SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, host);
                    }
                }
            }

            Log.Info("Running Evsatix Sdp Proxy");
            // Runs as a background thread so it does not keep the process alive; SdpProxyLoop runs
            // the native loop.
            _sdpProxyThread = new Thread(SdpProxyLoop) {IsBackground = true};
            _sdpProxyThread.Start();
        }

        /// <summary>
        /// Stops the native loop, waits for its thread and frees the native proxy, but only when
        /// the loop has been marked running.
        /// </summary>
        ~ProxyVpnDevice()
        {
            if (_proxyRunning && _proxyPtr != IntPtr.Zero)
            {
                Log.Info("Stopping SdpProxy Loop Thread.");
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                Log.Info("Waiting for SdpProxy loop thread to stop.");
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                Log.Info("SdpProxy loop thread stopped.");
            }
        }

        public string Ip6 => _ip6;
        public string Ip4 => _ip4;
        public bool IsRedeploying => _redeploying;

        public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
        public event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        /// <summary>
        /// Does nothing; site connections start from Deploy and Restart through Redeploy.
        /// </summary>
        public void Connect()
        {
        }

        /// <summary>
        /// Native control-packet callback. Here param is the GCHandle of the VpnProxySite given in
        /// ConnectSite, so its target is the site, not the device. The bytes are copied from native
        /// memory into a managed array before HandleControlPacket receives them.
        /// </summary>
        protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
        {
            var handle = GCHandle.FromIntPtr(param);
            var vpnProxySite = (VpnProxySite) handle.Target;
            Log.Debug($"Vpn Control Packet Received on site: '{vpnProxySite.Name}' ControlPacketLen: {len}");
            var controlPacket = new byte[len];
            Marshal.Copy(buf, controlPacket, 0, len);
            vpnProxySite.HandleControlPacket(controlPacket, len, true);
        }

        /// <summary>
        /// Native close callback. Here param is this device's handle, passed to
        /// sdp_proxy_add_gateway, and the site is found by its native id. Nothing happens for a
        /// zero param, during a redeploy, or for an unknown id; otherwise the site is marked Down
        /// and reconnected.
        /// </summary>
        protected static void VpnProxySiteClose(long id, IntPtr param)
        {
            if (param != IntPtr.Zero)
            {
                var handle = GCHandle.FromIntPtr(param);
                var vpnDevice = (ProxyVpnDevice) handle.Target;
                var vpnProxySite = vpnDevice.GetProxySiteByVpnId(id);

                if (vpnDevice.IsRedeploying == false && vpnProxySite != null)
                {
                    Log.Info("Vpn Site '" + vpnProxySite.Name + "' closed. Reconnecting.");
                    vpnDevice.SetSiteStatus(vpnProxySite.Name, "", "", "", VpnSiteStatus.Down, VpnErrorCode.None);
                    vpnDevice.ReconnectSite(vpnProxySite);
                }
            }
        }

        /// <summary>
        /// The param is the device handle from the constructor but is not used; the message is
        /// logged as an error.
        /// </summary>
        protected static void ProxyError(string message, IntPtr param)
        {
            Log.Error(LogExtensions.CreateCallerLog(_debugName, "Error: " + message));
        }


        /// <summary>
        /// Maps native level integers onto LogLevel. An unknown value is logged as a warning
        /// together with the message, and a null message becomes empty.
        /// </summary>
        protected static void ProxyLog(string message, int level)
        {
            var logLevel = (LogLevel) (level);
            switch (logLevel)
            {
                case LogLevel.Debug:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                    break;
                case LogLevel.Dump:
                    Log.Dump(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                    break;
                case LogLevel.Error:
                    Log.Error(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                    break;
                case LogLevel.Fatal:
                    Log.Fatal(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                    break;
                case LogLevel.Info:
                    Log.Info(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                    break;
                case LogLevel.Trace:
                    Log.Trace(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                    break;
                case LogLevel.Warn:
                    Log.Warn(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                    break;
                default:
                    Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Invalid Log Level. Message: " + message));
                    break;
            }
        }

        /// <summary>
        /// Static PAC callback. Empty URLs are ignored; any other URL is stored in _currentPacUrl
        /// and, unless Redeploy has disabled updates, written as the OS auto-config URL. Redeploy
        /// also calls this to reapply the stored URL.
        /// </summary>
        protected static void ProxyPacUpdated(string pacurl)
        {
            if (string.IsNullOrEmpty(pacurl))
            {
                return;
            }

            _currentPacUrl = pacurl;
            if (_proxyPacUpdateDisabled == false)
            {
                Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);
                // A fresh config that carries just the URL and the enable flag is written.
                var osProxyConfig = new OsProxyConfig {AutoConfigUrl = pacurl, IsAutoConfigUrlEnabled = true};
                _proxyAutoConfig.SetOsProxyConfig(osProxyConfig);
            }
        }

        /// <summary>
        /// Uses a linear scan because the dictionary is keyed by site name, not by native id;
        /// returns null when no registered site has the id.
        /// </summary>
        public VpnProxySite GetProxySiteByVpnId(long id)
        {
            lock (_vpnProxySites)
                foreach (var vpnProxySite in _vpnProxySites)
                {
                    if (vpnProxySite.Value.ProxySiteId == id)
                    {
                        return vpnProxySite.Value;
                    }
                }

            return null;
        }

        /// <summary>
        /// Packets travel through the native proxy, so this only logs and reports success.
        /// </summary>
        public bool WritePacket(byte[] pkt, int len)
        {
            Log.Info("WritePacket: Do Nothing");
            return true;
        }

        /// <summary>
        /// Ignored while no deployment is stored. ConvertToSiteStatus may yield several name/status
        /// pairs, each overwriting the entry of that name. Listeners receive the shared _sites
        /// object and the current IPs while the lock is still held.
        /// </summary>
        public void SetSiteStatus(string site,
            string gatewayId,
            string gatewayHost,
            string gatewayIp,
            VpnSiteStatus status,
            VpnErrorCode vpnErrorCode)
        {
            if (_vpnDeployment == null)
                return;
            Log.Info($"Update Site Status '{site}' - Status: {status}");
            lock (_sites)
            {
                var siteStatusDictionaries =
                    SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status,
                        vpnErrorCode);
                foreach (var siteStatusDictionary in siteStatusDictionaries)
                {
                    var siteName = siteStatusDictionary.Key;
                    var siteStatus = siteStatusDictionary.Value;
                    _sites.Statuses[siteName] = siteStatus;
                }

                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        public void Deploy(string deploymentJson, string p12, string ca)
        {
            // Any null argument rejects the deployment; the log line leaves out p12.
            if (deploymentJson is null || p12 is null || ca is null)
            {
                Log.Warn("Got bad deployment " + deploymentJson + " * " + ca);
                return;
            }

            // Logic: If one tries to re-deploy with the same deployment, we assume that its just the polling mechanism, so no reason to do 
            //        a complete restart of all sites just because the status for one site are different, so we don't do it.
            if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
                return;

            // Parsed only after the raw-string check, so repeated polls skip parsing.
            var deployment = deploymentJson.ToObject<VpnDeployment>();

            // Check that the existing deployment is different from the new one to avoid repetitive restarts of all the service
            var result = deployment.Equals(_vpnDeployment);
            if (result)
                return; // Same deployment as already exists, don't do anything.


            lock (_redeployLock)
            {
                // Set before the fields change so that native close callbacks during the rebuild
                // do not start reconnections.
                _redeploying = true;
            }

            try
            {
                // Stored before Redeploy runs because the connect threads read _p12, _ca and
                // _vpnDeployment from these fields.
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                _vpnDeployment = deployment;

                Redeploy();
            }
            finally
            {
                // Cleared even when Redeploy throws, so later Restart calls are not blocked.
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        }

        public void SendToServer(VpnDriverControlChannelMessageContract contract)
        {
            string jsonMessage = contract.ToJson();
            // Token values are masked only in the logged copy; for example, the pair
            // "claimsToken":"abc" is logged as "claimsToken":"*".
            string jsonMessageCensored =
                Regex.Replace(jsonMessage, "\"(claimsToken|entitlementToken|untrustedClaimsToken)\"[^\"]*\"[^\"]*\"",
                    "\"$1\":\"*\"");
            var success = false;
            // Get a lock on sites to prepare to send message to correct site
            lock (_vpnProxySites)
            {
                // The dictionary is keyed by site name, so SiteId must match a connected site's
                // Name. Only contract.Message is sent, not the whole contract.
                if (_vpnProxySites.TryGetValue(contract.SiteId, out var vpnProxySite))
                {
                    Log.Debug("SendToServer / " + vpnProxySite.Name + " : " + jsonMessageCensored);
                    success = vpnProxySite.SendTo(contract.Message.ToJson());
                }
            }

            // Raised for an unknown site as well as for a failed send.
            if (!success)
            {
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        /// <summary>
        /// Parses the reply text as JSON and hands it to OnControlChannelMessageReceived for the
        /// given site.
        /// </summary>
        public void SendTo(string site, string msg)
        {
            Log.Debug("SendTo reply " + msg);
            var jsonNode = msg.ToObject<JsonNode>();
            OnControlChannelMessageReceived?.Invoke(site, jsonNode);
        }

        /// <summary>
        /// Returns at once while a redeploy is flagged; otherwise it sets the flag itself, so only
        /// one restart runs at a time.
        /// </summary>
        public void Restart()
        {
            Log.Info("Restarting connection with all sites");

            lock (_redeployLock)
            {
                if (_redeploying)
                    return;
                _redeploying = true;
            }

            // Runs on a new thread so the caller does not wait. Logout(false) keeps the deployment
            // and certificates, and Redeploy(false) keeps the existing status entries, so the
            // sites reconnect with the same settings.
            var t = new Thread(() =>
            {
                try
                {
                    Logout(false);
                    Thread.Sleep(1000);
                    Redeploy(false);
                }
                finally
                {
                    lock (_redeployLock)
                    {
                        _redeploying = false;
                    }
                }
            });
            t.Start();
        }

        /// <summary>
        /// With undeploy false, or with nothing deployed, only the log lines run. Otherwise the
        /// deployment, certificates and IPs are cleared before any site is torn down.
        /// _keepConnecting is also cleared, so close callbacks and connect loops stop reconnecting.
        /// </summary>
        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout undeploy={undeploy}");
            if (undeploy && _vpnDeployment != null)
            {
                var prev = _vpnDeployment;

                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null;
                _ip4 = null;
                _ip6 = null;

                _keepConnecting = false;
                lock (_vpnProxySites)
                {
                    Log.Debug("Sites Logout");
                    // Walks the previous deployment's sites. Each registered site is removed from
                    // the native proxy, given 500 ms, logged out, and then has its tunnel closed.
                    foreach (var site in prev?.Sites ?? new List<VpnSite>())
                    {
                        if (_vpnProxySites.ContainsKey(site.Name))
                        {
                            var vpnProxySite = _vpnProxySites[site.Name];

                            if (vpnProxySite != null)
                            {
                                Log.Info("Unregistering site '" + site.Name + "' from SdpProxy");
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, vpnProxySite.ProxySiteId);
                                Thread.Sleep(500);
                                vpnProxySite.Logout();

                                vpnProxySite.CloseTunnel(true);
                            }
                        }
                    }
                }

                // Listeners see every site as disconnected before the tables are emptied.
                MarkAllSitesDown();

                // Locks are taken in the order _vpnProxySites, then _sites.
                lock (_vpnProxySites)
                lock (_sites)
                {
                    _sites.Statuses.Clear();
                    _vpnProxySites.Clear();
                }

                // A persistent policy PAC URL stays as the OS setting; otherwise the settings
                // saved at construction are restored.
                if (prev.ProxyAutoConfigUrlPersist && !string.IsNullOrEmpty(prev.ProxyAutoConfigUrl))
                {
                    Log.Info("Leaving policy enforced settings to Proxy Auto Config Url: '" +
                             prev.ProxyAutoConfigUrl + "'");
                    var osProxyConfig = new OsProxyConfig()
                        {IsAutoConfigUrlEnabled = true, AutoConfigUrl = prev.ProxyAutoConfigUrl};
                    _proxyAutoConfig.SetOsProxyConfig(osProxyConfig);
                }
                else
                {
                    Log.Info("Restoring OS Proxy Settings.");
                    _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
                }
            }

            Log.Info("Logout finished");
        }

        /// <summary>
        /// Resets each existing status entry to 'disconnected' with no host, IP or error, then
        /// raises OnSiteStatusChanged once.
        /// </summary>
        private void MarkAllSitesDown()
        {
            lock (_sites)
            {
                foreach (var (key, value) in _sites.Statuses)
                {
                    value.Host = null;
                    value.Ip = null;
                    value.Status = "disconnected";
                    value.VpnErrorCode = VpnErrorCode.None;
                }

                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// Rebuilds the native proxy from _vpnDeployment in this order: status entries (only when
        /// newSites), one connect thread per site, a wait until a site registers or all abort, DNS
        /// setup, then PAC enforcement. Deploy calls it with newSites true and Restart with false.
        /// </summary>
        private void Redeploy(bool newSites = true)
        {
            if (_vpnDeployment == null)
            {
                Log.Warn("Deploy nothing");
                return;
            }

            // Info: Used for the client status, so the renderer can show the sites
            lock (_sites)
            {
                // With newSites false the existing entries, and their last statuses, are kept.
                if (newSites)
                {
                    _sites.Statuses.Clear();
                    foreach (var site in _vpnDeployment.Sites)
                    {
                        _sites.Statuses[site.Name] = new SiteStatus();
                    }
                }
            }

            Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");
            var ip4 = (string) null;
            var ip6 = (string) null;

            // Set again because an earlier Logout may have cleared it, which would make
            // ReconnectSite return at once.
            _keepConnecting = true;
            lock (_vpnProxySites)
            {
                if (_vpnProxySites.Count > 0)
                {
                    // Remove old connections if there are any, otherwise old connections can be reused causing an exception
                    // becuase the SSL data is dropped after the first connection
                    SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                    _vpnProxySites.Clear();
                }

                // Reset under the same lock that ConnectSite uses to increment it.
                _abortedSites = 0;
            }

            foreach (var site in _vpnDeployment.Sites)
            {
                if (ip4 == null)
                {
                    ip4 = site.Ip4;
                }

                if (ip6 == null)
                {
                    ip6 = site.Ip6;
                }

                Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");

                // ReconnectSite starts a background thread for this site and pauses 50 ms before
                // the next site.
                var proxySite = new VpnProxySite(site, this);
                // Start connection thread
                ReconnectSite(proxySite);
                _ip4 = ip4;
                _ip6 = ip6;
            }

            Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);


            // PAC URLs reported while sites connect and DNS is set up are only stored; they are
            // applied after DNS setup.
            _proxyPacUpdateDisabled = true;

            bool isEmpty = true;
            // Polls every 500 ms until some site has registered or every site has aborted on a
            // certificate-class error, so sites that are still retrying keep it waiting. With zero
            // sites the condition is false on the first check, but the loop still sleeps once.
            while (isEmpty)
            {
                lock (_vpnProxySites)
                {
                    isEmpty = _vpnProxySites.Count == 0 && _abortedSites < _vpnDeployment.Sites.Count;
                }

                Thread.Sleep(500);
            }

            bool dnsConfigured = false;
            bool searchdomainsConfigured = false;

            var defaultresolvers = new List<string>();
            var normalresolvers = new List<string>();

            // This is used to setup the DNS server to use for general clients (not domain specific)
            foreach (var server in _vpnDeployment.DnsServers ?? new List<string>())
            {
                // Only servers without ':' (IPv4) are used, and only when some site has an IPv4
                // address.
                if ((server.IndexOf(':') == -1) && (_ip4 != null))
                {
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, server);
                    defaultresolvers.Add(server);
                    Log.Info("Default DNS Server: " + server);
                }
            }

            foreach (var domain in _vpnDeployment.SearchDomains ?? new List<string>())
            {
                string ipaddr = string.Empty;
                string searchdomain = domain;

                // Entries of the form dns.server.<address>.<domain> name a resolver for a domain.
                // Any such entry, even one later found invalid, turns on the DNS rewriter.
                if (domain.StartsWith("dns.server."))
                {
                    dnsConfigured = true;

                    int dnslen = "dns.server.".Length;

                    // A ':' after the prefix marks an IPv6 resolver; otherwise the address is
                    // treated as IPv4.
                    if (domain.IndexOf(':', dnslen) == -1)
                    {
                        // Only for IPv4 we need this kind of styling .x.x.x.x, for IPv6 gateway address need parenthesis anyway
                        // IPv4
                        int dotidx = 0, idx = dnslen;

                        while (dotidx < 4 && ((idx = domain.IndexOf('.', idx + 1)) != -1))
                        {
                            dotidx++;
                        }

                        searchdomain = domain.Substring(idx + 1);
                        ipaddr = domain.Substring(dnslen, idx - dnslen);
                        // The whole entry, not just the address, goes into the rewriter list.
                        normalresolvers.Add(domain); // Used to tell the DNS Rewriter which domains to rewrite
                    }
                    else
                    {
                        // IPv6
                        int dotidx = domain.IndexOf('.', dnslen);
                        // For IPv6 the first dot after the prefix ends the address, so
                        // 'dns.server.fd00::53.corp' gives ipaddr 'fd00::53' and searchdomain
                        // 'corp'. An entry with no dot is dropped.
                        if (dotidx != -1)
                        {
                            searchdomain = domain.Substring(dotidx + 1);
                            ipaddr = domain.Substring(dnslen, dotidx - dnslen);
                            normalresolvers.Add(domain);
                        }
                        else
                        {
                            searchdomain = string.Empty;
                            Log.Warn("Invalid DNS Search Domain: " + domain);
                            // Ignore this domain
                        }
                    }
                }

                // Plain entries without the prefix reach this point with an empty ipaddr and are
                // added as search domains.
                if (searchdomain != string.Empty)
                {
                    // 'default' with an address adds that resolver as a default server, so
                    // 'dns.server.10.1.2.3.default' adds 10.1.2.3. 'nxdomain' with an address adds
                    // nothing here, though the entry is still in the rewriter list.
                    if (searchdomain == "default" && ipaddr != string.Empty)
                    {
                        Log.Info("Found special DNS domain .default");
                        Log.Info("Default DNS Server: " + ipaddr);
                        SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, ipaddr);
                        defaultresolvers.Add(ipaddr);
                    }
                    else if (searchdomain == "nxdomain" && ipaddr != string.Empty)
                    {
                        Log.Info("Skipping special DNS domain .nxdomain");
                    }
                    else
                    {
                        // A normal special search domain that may contain "(ipaddress)"
                        searchdomainsConfigured = true;
                        SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, searchdomain);
                        if (ipaddr != string.Empty)
                        {
                            Log.Info("DNS Server " + ipaddr + " will be used for Domain: " + searchdomain);
                        }
                        else
                        {
                            Log.Info("DNS Domain " + searchdomain + " added");
                        }
                    }
                }
            }

            // The fallback applies only when no default resolver came from DnsServers or a
            // .default entry, at least one search domain was added, and an IPv4 address exists.
            if (defaultresolvers.Count == 0 && searchdomainsConfigured && _ip4 != null)
            {
                Log.Info("No default DNS Server configured. Using fallback DNS Server: " + _dnsPolicyFallbackServer);
                SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, _dnsPolicyFallbackServer);
                defaultresolvers.Add(_dnsPolicyFallbackServer);
            }

            var defaultresolverstring = string.Join(",", defaultresolvers);
            var normalresolversstring = string.Join(",", normalresolvers);

            if (dnsConfigured)
            {
                SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, defaultresolverstring, normalresolversstring);
            }

            // Applies the last URL recorded during the wait; an empty stored URL leaves the OS
            // settings as they are.
            _proxyPacUpdateDisabled = false;
            ProxyPacUpdated(_currentPacUrl); // Make sure that the current pac url is enforced

            // A policy PAC URL has its script obtained through OsProxyConfig and pushed to the
            // native proxy only when it differs from the last pushed script. With no policy URL
            // the stored script is cleared, so a later identical script is pushed again.
            if (!string.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
            {
                Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);
                var osProxyConfig = new OsProxyConfig()
                    {IsAutoConfigUrlEnabled = true, AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl};
                var newPacScript = osProxyConfig.GetProxyAutoConfigScript();
                Log.Debug("Pac File Content " + newPacScript);
                if (_enforcePacScript != newPacScript)
                {
                    SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, newPacScript);
                    _enforcePacScript = newPacScript;
                }
            }
            else
            {
                _enforcePacScript = string.Empty;
            }
        }

        /// <summary>
        /// Does nothing after Logout. A registered site (id not -1) is first removed from the
        /// native proxy, given 500 ms, marked unregistered and has its tunnel closed. The
        /// connection is then retried on a new background thread, and the 50 ms pause spaces out
        /// thread starts when this is called in a loop.
        /// </summary>
        public void ReconnectSite(VpnProxySite site)
        {
            if (!_keepConnecting)
                return;
            if (site.ProxySiteId != -1)
            {
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                Thread.Sleep(500);
                site.ProxySiteId = -1;
                site.CloseTunnel(true);
                Log.Info("Reconnecting to Site: '" + site.Name + "'");
            }

            var thread = new Thread(() => { ConnectSite(site); }) {IsBackground = true};
            thread.Start();
            Thread.Sleep(50);
        }

        /// <summary>
        /// Runs on its own thread for each site. It leaves at once if no deployment is stored;
        /// otherwise it retries Connect with the stored certificates until it succeeds, a
        /// certificate-class error aborts it, or _keepConnecting is cleared.
        /// </summary>
        private void ConnectSite(VpnProxySite site)
        {
            var deployment = _vpnDeployment;
            if (deployment == null)
            {
                Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
                return;
            }

            while (_keepConnecting)
            {
                VpnErrorCode error = site.Connect(_p12, _ca);
                if (error == VpnErrorCode.None)
                {
                    Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");
                    // The site's handle is allocated once and reused across reconnects. Its
                    // pointer reaches VpnProxySiteHandlerControlPacket, while the device handle
                    // reaches VpnProxySiteClose.
                    if (!site.Handle.IsAllocated)
                        site.Handle = GCHandle.Alloc(site);
                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr, site.Name ?? "",
                        site.Ip4 ?? "", site.Ip6 ?? "", site.Tunnel,
                        vpnCtrlCallback, GCHandle.ToIntPtr(site.Handle), vpnCloseCallback, GCHandle.ToIntPtr(_handle));
                    Log.Info("Site '" + site.Name + "' registered in SdpProxy");

                    // Stored only after native registration, so SendToServer and the close
                    // callback see only registered sites, and Redeploy's wait loop can end.
                    lock (_vpnProxySites) _vpnProxySites[site.Name] = site;

                    Log.Info("Registering routes for '" + site.Name + "'");
                    // Add regular routes
                    foreach (var route in site.Routes)
                    {
                        var splittedRoute = route.Split('/');
                        if ((splittedRoute[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                            (splittedRoute[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Static route: " + route);
                        }
                    }


                    // Add excluded routes
                    // Exclude Routes are added AFTER the routes to override any excluded matches
                    foreach (var excludedRoute in site.ExcludedRoutes.Concat(site.DynamicExcludedRoutes))
                    {
                        var splittedRoute = excludedRoute.Split('/');
                        if ((splittedRoute[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                            (splittedRoute[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, excludedRoute);
                            Log.Debug("Site '" + site.Name + "' Excluded route: " + excludedRoute);
                        }
                    }

                    // Add routes received from entitlement based routing
                    // Dynamic Routes from Entitlement based vpn routing
                    // Dynamic Routes are added AFTER the excluded routes and routes to override any excluded matches or existing routes
                    foreach (var dynamicRoute in site.DynamicRoutes)
                    {
                        var splittedRoute = dynamicRoute.Split('/');
                        if ((splittedRoute[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                            (splittedRoute[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, dynamicRoute);
                            Log.Debug("Site '" + site.Name + "' Dynamic route: " + dynamicRoute);
                        }
                    }

                    break;
                }

                // Certificate, server-name and CRL errors end this site's attempts and count
                // toward _abortedSites; any other error waits 2 s and tries again.
                if (error != VpnErrorCode.BadClientCertificate && error != VpnErrorCode.BadServerCertificate &&
                    error != VpnErrorCode.BadCACertificate && error != VpnErrorCode.ServerNameError &&
                    error != VpnErrorCode.CrlMissing && error != VpnErrorCode.CrlCertRevoked)
                {
                    Thread.Sleep(2000); // Retry after a while on non-certificate errors
                }
                else
                {
                    Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                    lock (_vpnProxySites) _abortedSites++;
                    break;
                }
            }
        }

        public void AddSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var splittedRoute = route.Split('/');
                Log.Debug($"Adding route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, splittedRoute[0], splittedRoute[1],
                    siteId);
            }
        }

        /// <summary>
        /// Uses the same split as AddSiteRoute but registers the range as excluded for the site.
        /// </summary>
        public void AddSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var splittedRoute = route.Split('/');
                Log.Debug($"Adding Excluded route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, splittedRoute[0], splittedRoute[1],
                    siteId);
            }
        }

        /// <summary>
        /// Reverses AddSiteRoute with the same split.
        /// </summary>
        public void RemoveSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var splittedRoute = route.Split('/');
                Log.Debug($"Removing route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, splittedRoute[0], splittedRoute[1],
                    siteId);
            }
        }

        /// <summary>
        /// Reverses AddSiteExcludedRoute with the same split.
        /// </summary>
        public void RemoveSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var splittedRoute = route.Split('/');
                Log.Debug($"Removing Excluded route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, splittedRoute[0], splittedRoute[1],
                    siteId);
            }
        }

        /// <summary>
        /// Body of the background thread started by the constructor. _proxyRunning is set around
        /// the native run call, and the finalizer checks it before stopping the loop; a non-zero
        /// return raises ApplicationException.
        /// </summary>
        private void SdpProxyLoop()
        {
            _proxyRunning = true;
            if (_proxyPtr != IntPtr.Zero && SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
            {
                throw new ApplicationException("SdpProxy Aborted!");
            }

            _proxyRunning = false;
        }
    }
}
