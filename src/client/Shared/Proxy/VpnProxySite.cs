/*
 * Represents one VPN site for the proxy. It picks a gateway by weight and health, resolves that
 * gateway's host, and opens a tunnel through SslWrapper shim calls. HandleControlPacket reads
 * control packets from that tunnel and acts on the subtype byte: it updates site status, answers
 * pings, forwards JSON-RPC text to the device, merges route lists into the device, reassembles
 * fragments and feeds them back into itself, and tracks app health, which can trigger a reconnect.
 * SendTo builds outgoing JSON-RPC packets, compressing them and fragmenting them when large.
 * Connect sets _currentVpnGateway and _tunnel, which packet handling and SendTo then read, so
 * Connect must run first; the fragment fields carry reassembly state from one HandleControlPacket
 * call to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Serialization;

using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility.Url;
using Shared.Utility.Version;
using Shared.Vpn;

namespace Shared.Proxy;

public class VpnProxySite
{
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly ProxyVpnDevice _device;
    private const string _debugName = "VPN Proxy Site";

    /// <summary>
    /// Every control packet starts with this header: type byte, subtype byte, then a two-byte
    /// big-endian length that counts everything after these four bytes.
    /// </summary>
    private const int CTRL_MSG_HDR_SIZE = 4;
    private const int CTRL_COMPRESSION_HDR_SIZE = 1;
    /// <summary>
    /// A fragment header sits after the control header: next subtype, next compression, then a
    /// four-byte big-endian count of bytes still to come after this fragment.
    /// </summary>
    private const int CTRL_FRAGMENT_HDR_SIZE = 6;
    /// <summary>
    /// SendTo refuses to send any control packet larger than this over DTLS, and never fragments
    /// over DTLS.
    /// </summary>
    private const int TLS_RECORD_SIZE = 16384;
    /// <summary>
    /// 65535 - 6 = 65529, so a fragment's length field (data plus its 6-byte header) always fits in
    /// the two-byte length.
    /// </summary>
    private const int MAX_FRAGMENT_DATA_LEN = ushort.MaxValue - CTRL_FRAGMENT_HDR_SIZE;
    /// <summary>
    /// 65529 + 4 + 6 = 65539, exactly one full fragment with both headers; SendTo allocates its
    /// fragment buffer at this size.
    /// </summary>
    private const int MAX_PACKET_SIZE = MAX_FRAGMENT_DATA_LEN + CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE;

    /// <summary>
    /// Type byte written at offset 0 of every control packet this class builds.
    /// </summary>
    private const byte VpnTypeCtrl = 250;
    private const byte VpnSubTypeReady = 0;
    private const byte VpnSubTypeStatistics = 1;
    private const byte VpnSubTypePing = 2;
    private const byte VpnSubTypePong = 3;
    private const byte VpnSubTypeRulesInPlace = 4;
    private const byte VpnSubTypeRoutes = 5;
    private const byte VpnSubTypeIpStates = 6;  // Unused
    private const byte VpnSubTypeJsonRpc = 7;
    private const byte VpnSubTypeFragment = 8;
    private const byte VpnSubTypeAppHealth = 9;
    private const byte VpnSubTypeExcludedRoutes = 10;

    /// <summary>
    /// Compression codes carried in the compression byte and passed straight to shim_pack and
    /// shim_unpack.
    /// </summary>
    private const byte Uncompressed = 0;
    private const byte ZlibCompression = 2;

    /// <summary>
    /// Address-type byte that starts each entry of a ROUTES message; it selects a 4-byte or a
    /// 16-byte address.
    /// </summary>
    private const byte IpRouteInet4 = 4;
    private const byte IpRouteInet6 = 6;

    /// <summary>
    /// Handle returned by shim_connect; 0 means no tunnel is open, and both Connect and CloseTunnel
    /// reset it to 0.
    /// </summary>
    private uint _tunnel;
    /// <summary>
    /// Gateway chosen by the last Connect; the READY and AppHealth handlers, CheckAppHealth and
    /// SendTo all dereference it, so it must be set before packets are handled or sent.
    /// </summary>
    private VpnGateway _currentVpnGateway;
    private string _currentHost;
    private string _currentIP;
    /// <summary>
    /// Set by a RulesInPlace packet and cleared by CloseTunnel.
    /// </summary>
    private bool _tunnelRulesReady;

    // Values and buffer  used for fragmentation
    private byte[] fragmentPacket;
    /// <summary>
    /// Number of payload bytes reassembled so far; 0 means no fragmented message is in progress,
    /// and the next fragment starts a new one.
    /// </summary>
    private uint fragmentPacketPos;
    /// <summary>
    /// Full payload length of the message being reassembled, taken from the first fragment as its
    /// own length plus its bytes-remaining field.
    /// </summary>
    private uint fragmentTotalLength;
    /// <summary>
    /// Subtype and compression byte from the first fragment; each later fragment must carry the
    /// same values or the partial message is dropped.
    /// </summary>
    private byte fragmentSubtype;
    private byte fragmentCompression;


    /// <summary>
    /// Routes received from the gateway in the last ROUTES message; UpdateDynamicRoutes replaces
    /// the whole list rather than editing it.
    /// </summary>
    private List<string> _dynamicRoutes;
    /// <summary>
    /// Returns the live list itself, not a copy.
    /// </summary>
    public List<string> DynamicRoutes => _dynamicRoutes;

    private List<string> _dynamicExcludedRoutes;
    public List<string> DynamicExcludedRoutes => _dynamicExcludedRoutes;

    /// <summary>
    /// Copies the site configuration; the list properties are assigned by reference, so they are
    /// shared with the VpnSite object. ProxySiteId starts at -1.
    /// </summary>
    public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
    {
        _device = vpn;
        _tunnel = 0;
        _tunnelRulesReady = false;
        fragmentPacketPos = 0;
        fragmentTotalLength = 0;
        fragmentSubtype = 0;
        fragmentCompression = 0;
        _dynamicRoutes = new List<string>();
        _dynamicExcludedRoutes = new List<string>();

        Name = site.Name;
        Ip4 = site.Ip4;
        Ip6 = site.Ip6;
        Routes = site.Routes;
        Gateways = site.Gateways;
        ExcludedRoutes = site.ExcludedRoutes;
        SpaConfigWithMode = site.SpaConfigWithMode;
        EntitlementBasedRouting = site.EntitlementBasedRouting;
        ProxySiteId = -1;
    }

    [JsonPropertyName("Name")]
    public string Name { get; set; }

    /// <summary>
    /// When serializing, WhenWritingDefault leaves this property out while it is null.
    /// HandleControlPacket also ignores IPv4 dynamic routes while it is null.
    /// </summary>
    [JsonPropertyName("Ip4")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Ip4 { get; set; }

    /// <summary>
    /// Omitted from JSON while null; IPv6 dynamic routes are ignored while it is null.
    /// </summary>
    [JsonPropertyName("Ip6")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Ip6 { get; set; }

    [JsonPropertyName("Routes")]
    public List<string> Routes { get; set; }

    [JsonPropertyName("Gateways")]
    public List<VpnGateway> Gateways { get; set; }

    [JsonPropertyName("ExcludedRoutes")]
    public List<string> ExcludedRoutes { get; set; }

    [JsonPropertyName("SpaConfigWithMode")]
    public SpaConfigWithMode SpaConfigWithMode { get; set; }

    /// <summary>
    /// When false, ROUTES and excluded-ROUTES control packets are ignored entirely.
    /// </summary>
    [JsonPropertyName("EntitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; set; }

    /// <summary>
    /// Identifier handed to the device's route add and remove calls in UpdateDynamicRoutes.
    /// </summary>
    [JsonPropertyName("ProxySiteId")]
    public long ProxySiteId { get; set; }

    public uint Tunnel => _tunnel;

    /// <summary>This site for the proxy's control packet callback, allocated at its first connection.</summary>
    [JsonIgnore]
    public GCHandle Handle { get; set; }

    /// <summary>
    /// Turns a gateway hostname into one IP string. A numeric host is returned unchanged; otherwise
    /// it resolves the name and returns one address from the result. On a socket or IO failure it
    /// returns an empty string instead of throwing.
    /// </summary>
    private string Lookup(string host)
    {
        string ip;

        if (IPAddress.TryParse(host, out _))
        {
            // Host is numerical, assume it's already an IP address and skip lookup
            ip = host;
        }
        else
        {
            try
            {
                // Host is not numerical, continue to lookup
                DNSLookup.Resolve(host, 10, out IPHostEntry hostEntry);

                // Return a random address if there are multiple possibilities
                Random rnd = new();
                // A random index spreads connections over all addresses the name resolves to.
                ip = hostEntry.AddressList[rnd.Next(0, hostEntry.AddressList.Length)].ToString();
            }
            catch (SocketException exp)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + exp.Message);
                ip = "";
            }
            catch (AggregateException exp)
            {
                // Handle marks socket errors as handled; any other inner exception makes Handle
                // throw a new AggregateException, so the empty result below is reached only when
                // every inner error was a socket error.
                exp.Handle((e) =>
                {
                    if (e is SocketException)
                    {
                        SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                });
                ip = "";
            }
            catch (System.IO.IOException exp)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + exp.Message);
                ip = "";
            }
        }

        return ip;
    }

    /// <summary>
    /// Chooses a gateway by weighted random pick among eligible ones. A gateway is eligible if it
    /// has not failed in the last 30 seconds and its unhealthy-app count equals the lowest count.
    /// Example: eligible A weight 1 and B weight 3 give a total of 4; a pick of 0 selects A, and 1
    /// to 3 select B. Because Min throws on an empty sequence, Gateways must not be empty.
    /// </summary>
    private VpnGateway PickGateway()
    {
        uint minUnhealthyApps = Gateways.Min(gw => gw.AppsUnhealthy);
        int totalWeight = 0;
        foreach (VpnGateway gw in Gateways)
        {
            // A DeadAt of DateTime.MinValue gives a huge elapsed time, so a gateway that has never
            // failed passes this test.
            if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds < 30 ||
                gw.AppsUnhealthy > minUnhealthyApps)
            {
                // Skip this gateway, either since it's down, or since it has unhealthy applications
                continue;
            }

            totalWeight += gw.Weight;
        }

        VpnGateway current;
        // The total is 0 when nothing is eligible or every eligible gateway has weight 0; the
        // fallbacks below then apply.
        if (totalWeight > 0)
        {
            Random rnd = new();
            int pick = rnd.Next(0, totalWeight);
            totalWeight = 0;
            foreach (VpnGateway gw in Gateways)
            {
                if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds < 30 ||
                    gw.AppsUnhealthy > minUnhealthyApps)
                {
                    // Skip this gateway, either since it's just failed, or since it has unhealthy applications
                    continue;
                }

                totalWeight += gw.Weight;
                // The running sum passes the random pick inside the weight band of the gateway
                // being checked.
                if (totalWeight > pick)
                {
                    current = gw;
                    return current;
                }
            }
        }

        foreach (VpnGateway gw in Gateways)
        {
            // First fallback: the first gateway never marked dead, even if it has more unhealthy
            // apps than the minimum.
            if (gw.DeadAt == DateTime.MinValue)
            {
                current = gw;
                return current;
            }
        }

        if (minUnhealthyApps == 0)
        {
            // Gateway with oldest timeout value
            current = Gateways.Aggregate((VpnGateway)null, (best, next) => best != null && best.DeadAt <= next.DeadAt ? best : next, best => best);
        }
        else
        {
            // Gateway that was possibly healthier than the rest
            current = Gateways.Aggregate((VpnGateway)null, (best, next) => best != null && best.AppsUnhealthy <= next.AppsUnhealthy ? best : next, best => best);
        }

        return current;
    }

    /// <summary>
    /// Picks a gateway, resolves it, and opens the tunnel, reporting Connected or Down to the
    /// device. The chosen gateway's health counters and DeadAt are cleared first, so a failure
    /// records a fresh DeadAt and a success starts with clean health data.
    /// </summary>
    public VpnErrorCode Connect(string p12, string ca)
    {
        _currentVpnGateway = PickGateway();
        _currentVpnGateway.AppsTotal = 0;
        _currentVpnGateway.AppsUnhealthy = 0;
        _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
        _currentVpnGateway.DeadAt = DateTime.MinValue;

        _currentIP = Lookup(_currentVpnGateway.Hostname);

        // If Lookup returned the hostname unchanged (a numeric host), the host is blank and only
        // the IP is passed on. A failed lookup gives an empty IP with the hostname kept.
        _currentHost = _currentIP != _currentVpnGateway.Hostname ? _currentVpnGateway.Hostname : "";

        Log.Info(_debugName.CreateCallerLog(
                     $"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));

        VpnDriverError error;
        // Datagram and QUIC flags come from exact lower-case protocol strings; any other protocol
        // leaves both false. A null SpaConfigWithMode passes null mode, name and key.
        _tunnel = SslWrapper.shim_connect(Name, _currentHost, _currentIP, _currentVpnGateway.Port,
                                          30, true, _currentVpnGateway.Protocol.Equals("dtls"), _currentVpnGateway.Protocol.Equals("quic"), p12, ca, SpaConfigWithMode?.Mode.ToLower(),
                                          SpaConfigWithMode?.Name, SpaConfigWithMode?.Key, null, ApplicationVersion.Current().Version, out error);

        // Failure means either a zero handle or an error code. Setting DeadAt to now makes
        // PickGateway skip this gateway for the next 30 seconds.
        if (_tunnel == 0 || error.VpnErrorCode != VpnErrorCode.None)
        {
            _currentVpnGateway.DeadAt = DateTime.Now;

            _device.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, error.VpnErrorCode);
            Log.Info(_debugName.CreateCallerLog($"Connection to {_currentHost} ({_currentIP}) failed: {error.ToLogString()}"));

            // A handle can be returned along with an error; it is disconnected so no half-open
            // tunnel is left.
            if (_tunnel != 0)
            {
                // Try to close the opened TCP and UDP sockets, if available
                SslWrapper.shim_disconnect(_tunnel);
                _tunnel = 0;
            }
        }
        else
        {
            _device.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, VpnErrorCode.None);
            Log.Info(_debugName.CreateCallerLog($"Connection opened with {_currentHost} ({_currentIP})"));
        }

        // None on success; otherwise the driver's error, which was also reported with the Down
        // status.
        return error.VpnErrorCode;
    }

    /* Note! We do not close the tunnel here. This since a gateway that is redirecting the client
     * will here send the redirect url and the client will have to use the same tunnel to
     * retrieve it. Thus the tunnel cannot be close here. */
    public void Logout()
    {
        if (_tunnel != 0)
        {
            Log.Info(_debugName.CreateCallerLog("Logging out from Site '" + Name + "'"));
        }
    }

    /// <summary>
    /// Reports Down whenever sendStatus is true, even if no tunnel is open, and always clears the
    /// rules-ready flag. Calling it again after the tunnel is closed only repeats the status
    /// report.
    /// </summary>
    public void CloseTunnel(bool sendStatus = true)
    {
        if (sendStatus)
        {
            _device.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None);
        }

        _tunnelRulesReady = false;

        if (_tunnel == 0)
            return;

        Log.Info(_debugName.CreateCallerLog("Closing VpnTunnel from Site '" + Name + "'"));
        // A local copy lets _tunnel be cleared before the disconnect runs.
        uint tunnel = _tunnel;
        _tunnel = 0;    // Clear value before calling shim_disconnect since that might result in another call to CloseTunnel

        SslWrapper.shim_disconnect(tunnel);
    }

    private static bool IsIP4Routeable(byte[] addr)
    {
        return addr[0] != 0 &&     // 0.0.0.0/8
               addr[0] != 127 &&   // 127.0.0.0/8
               (addr[0] != 255 ||
                addr[1] != 255 ||
                addr[2] != 255 ||
                addr[3] != 255) && // 255.255.255.255
               (addr[0] & 0xF0) != 0xE0 && // 224.0.0.0/4 (including 224.0.0.0/24 and 224.1.0.0/16)
               (addr[0] != 169 || addr[1] != 254); // LinkLocal
    }

    /// <summary>
    /// Takes a 16-byte address. Example: fe80::1 has addr[0] = 254 and addr[1] = 0x80, and 0x80
    /// &amp; 192 = 128, so it is rejected as link-local.
    /// </summary>
    private static bool IsIP6Routeable(byte[] addr)
    {
        if (addr[0] == 255 ||    // Multicast ff00::/8
            addr[0] == 254 && (addr[1] & 192) == 128 ||    // Link-local fe80::/10
            addr[0] == 32 && (addr[1] == 1 || addr[1] == 2)) // 2001::/16 and 2002::/16
        {
            return false;
        }
        else
        {   // The unspecified (::) and loopback (::1) addresses
            int i;
            // The loop stops at the first nonzero byte. If none is found, i = 16 means ::; if only
            // the last byte is nonzero and it is 1, i = 15 means ::1.
            for (i = 0; i < 16; i++)
            {
                if (addr[i] != 0)
                    break;
            }
            if (i == 16 ||
                i == 15 && addr[15] == 1)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Dispatches one control packet on its subtype at packet[1]; the type byte at packet[0] is not
    /// checked here. With checkHeader the big-endian length must match: length bytes 0x00 0x0A mean
    /// 10, so len must be 14. Without it, the data length is taken as len - 4, which the
    /// reassembled-fragment call relies on because its length bytes are zero.
    /// </summary>
    public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
    {
        if (len < CTRL_MSG_HDR_SIZE)
            return;

        int ctrlDataLen;
        if (checkHeader)
        {
            ctrlDataLen = packet[2] * 256 + packet[3];
            if (CTRL_MSG_HDR_SIZE + ctrlDataLen != len)
            {
                Log.Info(_debugName.CreateCallerLog("Invalid control packet."));
                return;
            }
        }
        else
        {
            ctrlDataLen = len - CTRL_MSG_HDR_SIZE;
        }

        // Subtypes not listed here are ignored silently.
        switch (packet[1])
        {
            case VpnSubTypeReady:
                Log.Debug(_debugName.CreateCallerLog("READY"));
                // Uses the gateway details saved by Connect, so the Up status names the same
                // gateway as the earlier Connected status.
                _device.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up, VpnErrorCode.None);
                break;

            case VpnSubTypeStatistics:
                break;

            case VpnSubTypePing:
                Log.Debug(_debugName.CreateCallerLog("PING"));
                // The pong reuses the caller's buffer in place, changing only the subtype, so the
                // payload is echoed back unchanged.
                packet[1] = VpnSubTypePong;
                SslWrapper.shim_write(_tunnel, packet, len, 0);
                Log.Debug(_debugName.CreateCallerLog("Sent PONG back"));
                break;

            case VpnSubTypePong:
                Log.Debug(_debugName.CreateCallerLog("PONG"));
                break;

            case VpnSubTypeRulesInPlace:
                Log.Debug(_debugName.CreateCallerLog("RULES"));

                if (!_tunnelRulesReady)
                {
                    _tunnelRulesReady = true;
                }
                break;

            case VpnSubTypeJsonRpc:
                {
                    Log.Debug(_debugName.CreateCallerLog("JSONRPC"));

                    // CTRL_SUBTYPE(1) CTRL_COMPRESSION_FORMAT(1)
                    if (ctrlDataLen < 2)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Empty JSONRPC Packet."));
                        break;
                    }

                    // The compression byte is the first byte after the header; the payload starts
                    // right after it.
                    byte compression = packet[CTRL_MSG_HDR_SIZE];
                    Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));
                    byte[] data = packet;
                    int offset = CTRL_MSG_HDR_SIZE + 1;
                    ctrlDataLen -= 1; // Deduct for compression value

                    switch (compression)
                    {
                        case Uncompressed:
                            break;

                        case ZlibCompression:
                            {
                                Log.Debug(_debugName.CreateCallerLog("Got compressed SendTo"));
                                // The decompression buffer is 64 times the compressed size, capped
                                // at the largest array allowed; 1000 compressed bytes give a
                                // 64000-byte buffer. shim_unpack returns the unpacked length, or a
                                // negative value on failure.
                                byte[] unpackBuffer = new byte[(int)Math.Min((long)ctrlDataLen * 64, Array.MaxLength)];
                                ctrlDataLen = SslWrapper.shim_unpack(compression, data, offset, ctrlDataLen, unpackBuffer, unpackBuffer.Length);
                                if (ctrlDataLen < 0)
                                {
                                    Log.Debug(_debugName.CreateCallerLog("Failed to unpack SendTo"));
                                    return;
                                }
                                data = unpackBuffer;
                                offset = 0;
                                break;
                            }

                        default:
                            Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                            return;
                    }

                    // The payload is decoded as UTF-8 and handed to the device together with this
                    // site's name.
                    _device.SendTo(Name, Encoding.UTF8.GetString(data, offset, ctrlDataLen));

                    break;
                }

            case VpnSubTypeExcludedRoutes:
            // Both route subtypes share this parser; UpdateDynamicRoutes is told which list the
            // result replaces.
            case VpnSubTypeRoutes:
                {
                    Log.Debug(_debugName.CreateCallerLog("ROUTES"));

                    if (!EntitlementBasedRouting)
                        break;
                    // CTRL_SUBTYPE(1) CTRL_COMPRESSION_FORMAT(1) IP_ADDR_TYPE(1) IP_SUBNET_DEPTH(1) IP_ADDR(Bytes)
                    byte compression = ctrlDataLen > 0 ? packet[CTRL_MSG_HDR_SIZE] : (byte)0;
                    Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));
                    byte[] data = packet;
                    int offset = CTRL_MSG_HDR_SIZE + 1;
                    int datalen = ctrlDataLen > 0 ? ctrlDataLen - 1 : 0; // Deduct for compression value

                    switch (compression)
                    {
                        case Uncompressed:
                            break;
                        case ZlibCompression:
                            {
                                Log.Debug(_debugName.CreateCallerLog("Got compressed routes"));
                                byte[] unpackBuffer = new byte[(int)Math.Min((long)datalen * 64, Array.MaxLength)];
                                datalen = SslWrapper.shim_unpack(compression, data, offset, datalen, unpackBuffer, unpackBuffer.Length);
                                if (datalen < 0)
                                {
                                    Log.Debug(_debugName.CreateCallerLog("Failed to unpack routes"));
                                    return;
                                }
                                data = unpackBuffer;
                                offset = 0;
                                break;
                            }
                        default:
                            Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                            return;
                    }
                    List<string> dynamicRoutes = new List<string>();
                    int offsetEnd = datalen + offset;  // Max offset == end
                    while (offset < offsetEnd)
                    {
                        // A truncated entry ends parsing; the routes gathered so far are still
                        // applied below.
                        if (offset + 2 > offsetEnd)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Short route data in ROUTES message, {offset}/{offsetEnd}"));
                            break;
                        }

                        byte addrtype = data[offset];
                        int prefixlen = data[offset + 1];
                        offset += 2;

                        string newroute = null;
                        // Prefixes 0 to 32 are accepted. Entries with prefix 0, an unroutable
                        // address, or no Ip4 on the site are consumed but not added.
                        if (addrtype == IpRouteInet4 && prefixlen < 33)
                        {
                            if (offset + 4 > offsetEnd)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short IPv4 route data in ROUTES message, {offset}/{offsetEnd}"));
                                break;
                            }

                            byte[] address = new byte[4];
                            Array.Copy(data, offset, address, 0, 4);
                            if (Ip4 is not null && prefixlen > 0 && IsIP4Routeable(address))
                            {
                                newroute = new IPAddress(address)?.ToString() + "/" + prefixlen.ToString();
                            }
                            offset += 4;
                        }
                        else if (addrtype == IpRouteInet6 && prefixlen < 129)
                        {
                            if (offset + 16 > offsetEnd)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short IPv6 route data in ROUTES message, {offset}/{offsetEnd}"));
                                break;
                            }

                            byte[] address = new byte[16];
                            Array.Copy(data, offset, address, 0, 16);
                            if (Ip6 is not null && prefixlen > 0 && IsIP6Routeable(address))
                            {
                                newroute = new IPAddress(address)?.ToString() + "/" + prefixlen.ToString();
                            }
                            offset += 16;
                        }
                        else
                        {
                            // An unknown address type or an out-of-range prefix stops parsing,
                            // because the entry's length cannot be known.
                            Log.Debug(_debugName.CreateCallerLog($"Got illegal address family"));
                            break;
                        }

                        // Duplicate routes within one message are added only once.
                        if (newroute is not null && !dynamicRoutes.Exists(x => x.Equals(newroute)))
                        {
                            dynamicRoutes.Add(newroute);
                            Log.Debug("Got dynamic route: " + newroute);
                        }
                    }
                    UpdateDynamicRoutes(dynamicRoutes, packet[1] == VpnSubTypeExcludedRoutes);
                    break;
                }

            case VpnSubTypeFragment:
                // A fragment needs its 6-byte header plus at least one data byte; a shorter one
                // also discards any partial message.
                if (ctrlDataLen <= CTRL_FRAGMENT_HDR_SIZE)
                {
                    Log.Debug(_debugName.CreateCallerLog("Too short fragment"));
                    fragmentPacketPos = 0;
                    fragmentPacket = null;
                    break;
                }

                // VPN_PDU VPN_TYPE CTRL_SUBTYPE(Fragment) CTRL_COMPRESSION_FORMAT\CTRL_FRAGMENT_BYTES_REMAINING/NEXT_CTRL_SUBTYPE NEXT_CTRL_COMPRESSION_FORMAT\CTRL_FRAGMENT_PAYLOAD
                uint bytesRemaining = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 2);
                uint fragmentLen = (uint)(ctrlDataLen - CTRL_FRAGMENT_HDR_SIZE);
                if (fragmentPacketPos == 0)
                {
                    // Example: a 150000-byte payload arrives first as 65529 bytes with 84471
                    // remaining, so the total is 150000. The 5-byte cap margin leaves room for the
                    // header rebuilt at completion.
                    ulong totalLength = (ulong)bytesRemaining + fragmentLen;
                    if (totalLength > (ulong)(Array.MaxLength - 5))
                    {
                        Log.Debug(_debugName.CreateCallerLog("Too large fragmented message"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }

                    fragmentSubtype = packet[CTRL_MSG_HDR_SIZE];
                    fragmentCompression = packet[CTRL_MSG_HDR_SIZE + 1];
                    fragmentTotalLength = (uint)totalLength;
                    // The buffer starts at the first fragment's size and grows as later fragments
                    // arrive.
                    fragmentPacket = new byte[5 + fragmentLen];
                }
                else if (fragmentPacket == null ||
                         packet[CTRL_MSG_HDR_SIZE] != fragmentSubtype || packet[CTRL_MSG_HDR_SIZE + 1] != fragmentCompression ||
                         (ulong)(fragmentTotalLength - fragmentPacketPos) != (ulong)bytesRemaining + fragmentLen)
                {
                    Log.Debug(_debugName.CreateCallerLog("Out of order fragment"));
                    fragmentPacketPos = 0;
                    fragmentPacket = null;
                    break;
                }

                long requiredLength = 5L + fragmentPacketPos + fragmentLen;
                if (fragmentPacket.Length < requiredLength)
                {
                    // Growth doubles the buffer but never goes past 5 + total. Example: 65534
                    // bytes needs 131063, so it doubles to 131068; the last fragment needs 150005,
                    // which is exactly the cap.
                    long newLength = Math.Min(5L + fragmentTotalLength, Math.Max(2L * fragmentPacket.Length, requiredLength));
                    Array.Resize(ref fragmentPacket, (int)newLength);
                }

                Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragmentPacket, 5 + fragmentPacketPos, fragmentLen);
                fragmentPacketPos += fragmentLen;
                if (fragmentPacketPos == fragmentTotalLength)
                {
                    // CTRL_HDR VPN_TYPE CTRL_SUBTYPE|NEXT_CTRL_SUBTYPE CTRL_COMPRESSION_FORMAT|NEXT_CTRL_COMPRESSION_FORMAT DATA
                    fragmentPacket[0] = VpnTypeCtrl;
                    // The rebuilt 5-byte header puts the compression byte at offset 4 with zero
                    // length bytes, so the recursive call handles it like an unfragmented packet
                    // with len = 5 + total.
                    fragmentPacket[1] = fragmentSubtype;
                    fragmentPacket[2] = fragmentPacket[3] = 0;
                    fragmentPacket[4] = fragmentCompression;
                    HandleControlPacket(fragmentPacket, 5 + (int)fragmentTotalLength, checkHeader: false);
                    // Reassembly state is cleared only after the recursive call returns.
                    fragmentPacketPos = 0;
                    fragmentPacket = null;
                }
                break;

            case VpnSubTypeIpStates:
                break;

            case VpnSubTypeAppHealth:
                {
                    // With a single gateway there is nothing to switch to, so health reports are
                    // ignored.
                    if (Gateways.Count <= 1)
                    {
                        break;
                    }

                    // The two big-endian counts sit at offsets 5 and 9, after the leading byte at
                    // offset 4.
                    if (ctrlDataLen == 9 /* 4tot + 4unhealthy + 1 packed(false) */)
                    {
                        _currentVpnGateway.AppsTotal = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 1);
                        _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 5);
                        _currentVpnGateway.AppsHealthTime = DateTime.Now;
                        Log.Info(_debugName.CreateCallerLog($"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));
                        if (!CheckAppHealth())
                        {
                            // The device is asked to reconnect this site when another gateway
                            // looks healthier.
                            _device.ReconnectSite(this);
                        }
                    }
                    else
                    {
                        Log.Warn(_debugName.CreateCallerLog("Bad apphealth message"));
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// Clears health data older than 600 seconds, then returns false if any gateway not marked dead
    /// in the last 120 seconds reports fewer unhealthy apps than the current one. Example: current
    /// 3 unhealthy and another with 0 that never failed gives false. The current gateway never
    /// beats itself under a strict less-than.
    /// </summary>
    public bool CheckAppHealth()
    {
        DateTime now = DateTime.Now;
        foreach (VpnGateway gw in Gateways)
        {
            if (gw.AppsHealthTime > DateTime.MinValue && now.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
            {
                Log.Info(_debugName.CreateCallerLog("Reset AppHealth for gateway with id '" + gw.Id + "'"));
                gw.AppsTotal = 0;
                gw.AppsUnhealthy = 0;
                gw.AppsHealthTime = DateTime.MinValue;
            }
        }

        foreach (VpnGateway gw in Gateways)
        {
            if (now.Subtract(gw.DeadAt).TotalSeconds > 120 && gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
            {
                Log.Warn(_debugName.CreateCallerLog("Unhealthy gateway detected"));
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads four bytes big-endian: 00 00 01 02 gives 258.
    /// </summary>
    private uint GetUInt32(byte[] packet, int pos)
    {
        return (uint)packet[pos] << 24 |
               (uint)packet[pos + 1] << 16 |
               (uint)packet[pos + 2] << 8 |
               (uint)packet[pos + 3];
    }

    /// <summary>
    /// Compares the new dynamic list with the previous one of the same kind and sends only the
    /// changes to the device. Routes also present in the configured list are never added or removed
    /// here. Example: old [A, B] and new [B, C] remove A and add C; the new list then becomes the
    /// stored one.
    /// </summary>
    void UpdateDynamicRoutes(List<string> routes, bool excluded)
    {
        List<string> old = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;
        List<string> configured = excluded ? ExcludedRoutes : Routes;
        foreach (string route in old)
        {
            if (!routes.Exists(x => x.Equals(route)) && !configured.Exists(x => x.Equals(route)))
            {
                Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was removed, removing from SdpProxy"));
                if (excluded)
                {
                    _device.RemoveSiteExcludedRoute(ProxySiteId, route);
                }
                else
                {
                    _device.RemoveSiteRoute(ProxySiteId, route);
                }
            }
        }

        foreach (string route in routes)
        {
            if (!old.Exists(x => x.Equals(route)) && !configured.Exists(x => x.Equals(route)))
            {
                Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was added, updating in SdpProxy"));
                if (excluded)
                {
                    _device.AddSiteExcludedRoute(ProxySiteId, route);
                }
                else
                {
                    _device.AddSiteRoute(ProxySiteId, route);
                }
            }
        }

        if (excluded)
        {
            _dynamicExcludedRoutes = routes;
        }
        else
        {
            _dynamicRoutes = routes;
        }
    }

    /// <summary>
    /// Sends a JSON-RPC string as a control packet: header at 0 to 3, compression byte at 4,
    /// payload from 5. Payloads over 100 bytes go through shim_pack, which writes over the plain
    /// copy with room for at most the original size; a positive result switches to the packed
    /// bytes. Returns true only if every write was complete.
    /// </summary>
    public bool SendTo(string msg)
    {
        // VPN_PDU VPN_TYPE CTRL_SUBTYPE CTRL_COMPRESSION_FORMAT CTRL_MSG_PAYLOAD
        byte[] msgBytes = Encoding.UTF8.GetBytes(msg);
        int payloadLength = msgBytes.Length;
        byte[] tunnelPacket = new byte[5 + payloadLength];
        tunnelPacket[0] = VpnTypeCtrl;
        tunnelPacket[1] = VpnSubTypeJsonRpc;
        tunnelPacket[4] = Uncompressed; // Default to uncompressed
        Buffer.BlockCopy(msgBytes, 0, tunnelPacket, 5, payloadLength);
        if (payloadLength > 100)
        {
            // Only compress messages longer than 100 bytes
            int packed = SslWrapper.shim_pack(ZlibCompression, msgBytes, payloadLength, tunnelPacket, 5, payloadLength);
            if (packed > 0)
            {
                payloadLength = packed;
                tunnelPacket[4] = ZlibCompression; // The payload was compressed
            }
        }
        // Add compression field
        payloadLength += 1;

        // Example: a 20000-byte payload over DTLS is refused here instead of fragmented, and
        // SendTo returns false.
        if (payloadLength + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
        {
            Log.Debug(_debugName.CreateCallerLog($"Packet size too large for DTLS: {payloadLength + CTRL_MSG_HDR_SIZE}"));
            return false;
        }

        bool retval;

        //  Msg  > Max pdu size
        if (payloadLength > ushort.MaxValue)
        {
            retval = true;
            int pos = 0;
            payloadLength -= 1; // Remove compression field as it is already included in fragment handling
            byte[] fragmentPacket = new byte[MAX_PACKET_SIZE];
            while (pos < payloadLength)
            {
                // VPN_TYPE CTRL_SUBTYPE(Fragment) CTRL_MSG_LENGTH(2) NEXT_CTRL_SUBTYPE NEXT_CTRL_COMPRESSION_FORMAT CTRL_FRAGMENT_BYTES_REMAINING(4) PAYLOAD
                fragmentPacket[0] = VpnTypeCtrl;
                fragmentPacket[1] = VpnSubTypeFragment;
                int fragmentSize = payloadLength - pos;
                if (fragmentSize > MAX_FRAGMENT_DATA_LEN)
                {
                    fragmentSize = MAX_FRAGMENT_DATA_LEN;
                }

                // The length field covers the 6-byte fragment header plus the data, not the 4-byte
                // control header.
                fragmentPacket[2] = (byte)((fragmentSize + CTRL_FRAGMENT_HDR_SIZE) / 256);
                fragmentPacket[3] = (byte)((fragmentSize + CTRL_FRAGMENT_HDR_SIZE) % 256);
                fragmentPacket[4] = VpnSubTypeJsonRpc;
                // The compression byte travels in each fragment header, since the fragment data is
                // the payload alone.
                fragmentPacket[5] = tunnelPacket[4];
                int bytesRemaining = payloadLength - pos - fragmentSize;
                fragmentPacket[6] = (byte)((bytesRemaining >> 24) & 255);
                fragmentPacket[7] = (byte)((bytesRemaining >> 16) & 255);
                fragmentPacket[8] = (byte)((bytesRemaining >> 8) & 255);
                fragmentPacket[9] = (byte)(bytesRemaining & 255);

                Array.Copy(tunnelPacket, 5 + pos, fragmentPacket, 10, fragmentSize);
                int n = SslWrapper.shim_write(_tunnel, fragmentPacket, 10 + fragmentSize, 0);

                if (n != 10 + fragmentSize)
                {
                    retval = false;
                    break;
                }
                pos += fragmentSize;
            }
        }
        else
        {
            // VPN_TYPE CTRL_SUBTYPE CTRL_MSG_HDR_SIZE(2) CTRL_COMPRESSION_FORMAT TLS_PDU
            tunnelPacket[2] = (byte)(payloadLength / 256);
            tunnelPacket[3] = (byte)(payloadLength % 256);
            int n = SslWrapper.shim_write(_tunnel, tunnelPacket, CTRL_MSG_HDR_SIZE + payloadLength, 0);
            // A partial write counts as failure.
            retval = (n == CTRL_MSG_HDR_SIZE + payloadLength);
        }

        return retval;
    }
}
