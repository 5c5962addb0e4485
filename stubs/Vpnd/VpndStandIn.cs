// Stand-in for the VPN driver service ("vpnd") and the gateways' control channel, written from the client's callers
// (VpnDriverCommunication, VpnRpc, VpnDriverRpcService, VpnDriverControlChannel, ControlChannelClient):
// newline-delimited JSON-RPC 2.0 on a loopback TCP port, one client at a time (a new
// connection replaces the old one; a closed connection drops every deployed site).
// No tunnel is built: "connecting" a site picks its highest-weight gateway not dropped by a "disconnect" (or TakeDown) and
// reports the site "pending" there, then "up" once the client's gateway login on it has succeeded, as a real driver does.
// A dropped gateway is reported "disconnected" with its error before the site moves on; without a gateway left the driver
// tries each other one once (each "disconnected" with its error), until BringUp lets one in again.
// The gateways' control channel is played here: the client's requests inside "send-to" (login / update-tokens /
// unreachable-sites) are answered inside "send-to", and like a gateway it sends token-renewal-notification 5 minutes
// before the exp of each token it was given.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vpnd;

public sealed class VpndStandIn : IDisposable
{
    public const int DefaultPort = 29002;

    private const string ConfigId = "staticid";
    private const int ConnectionClosed = 12; // VpnErrorCode.ConnectionClosed: a site with no gateway left
    private static readonly TimeSpan RenewalLead = TimeSpan.FromMinutes(5);

    /// <summary>How long each failed gateway stays reported: the client reads the latest status once per loop.</summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

    private readonly TcpListener _listener;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _lock = new();
    private readonly Dictionary<string, SiteEntry> _sites = new();
    private TcpClient? _client;
    private StreamWriter? _writer;
    private int _nextRequestId;

    private VpndStandIn(TcpListener listener, Action<string>? log)
    {
        _listener = listener;
        _log = log ?? (_ => { });
    }

    /// <summary>Listens on 127.0.0.1:<paramref name="port"/> (0: any free port, see <see cref="Port"/>).</summary>
    /// <param name="log">Receives one line per message in ("&lt;-") and out ("-&gt;") and per connection change.</param>
    public static VpndStandIn Start(int port = DefaultPort, Action<string>? log = null)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        var vpnd = new VpndStandIn(listener, log);
        _ = Task.Run(vpnd.AcceptLoopAsync);
        return vpnd;
    }

    /// <summary>The bound port.</summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>The names of the sites deployed on the current connection.</summary>
    public IReadOnlyList<string> Sites
    {
        get { lock (_lock) return _sites.Keys.ToList(); }
    }

    /// <summary>Completes true once the site's gateway login has succeeded, false after the timeout.</summary>
    public async Task<bool> WaitForLoginAsync(string site, TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        while (!LoggedIn(site))
        {
            if (DateTime.UtcNow >= end)
            {
                return false;
            }
            await Task.Delay(50);
        }
        return true;
    }

    /// <summary>
    /// Sends a gateway → client JSON-RPC request (e.g. "display-message" {message, actionIdentifier},
    /// "token-revocation" {id, reason, timeLeft}, "session-removed" {reason}) inside "send-to" for a deployed site.
    /// The client's response comes back inside "send-to" and is only logged. False when there is no such site or client.
    /// </summary>
    public bool SendGatewayRequest(string site, string method, object? parameters)
    {
        lock (_lock)
        {
            if (!_sites.ContainsKey(site))
            {
                return false;
            }
        }

        return SendToSite(site, new GatewayCommand(site, method, JsonSerializer.SerializeToNode(parameters))
            .ToRequest($"gw-{Interlocked.Increment(ref _nextRequestId)}"));
    }

    /// <summary>
    /// Sends a notification of the driver itself, as VpnDriverRpcService reads it: "network-idle-status" {idle},
    /// "pause", "resume", "error" {code, message}, ... (no params when null). False when no client is connected.
    /// </summary>
    public bool SendDriverNotification(string method, JsonNode? parameters)
    {
        var message = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method };
        if (parameters != null)
        {
            message["params"] = parameters.DeepClone();
        }
        return Send(message);
    }

    /// <summary>
    /// The site's gateway (its current one when null) goes down. When the site was on it: "disconnected" there with its
    /// error, then a moment later "pending" on the next gateway until the client's login on it; without one left, each
    /// other gateway is tried once and reported "disconnected" with its error (blocks a second per report). The new
    /// "status gateway"; null without such a site or gateway.
    /// </summary>
    public string? TakeDown(string site, string? gateway)
    {
        lock (_lock)
        {
            if (Find(site, gateway) == null)
            {
                return null;
            }
        }

        Disconnect(site, gateway);
        lock (_lock) return Find(site, null)?.State;
    }

    /// <summary>
    /// The site's gateway (all of them when null) comes back: a site without a gateway is "pending" on the best one again.
    /// The new "status gateway"; null without such a site or gateway.
    /// </summary>
    public string? BringUp(string site, string? gateway)
    {
        string state;
        bool moved;
        lock (_lock)
        {
            if (Find(site, gateway) is not { } entry)
            {
                return null;
            }
            entry.Dropped.RemoveWhere(dropped => gateway == null || dropped == gateway);
            moved = entry.Status == "disconnected" && entry.Connect();
            state = entry.State;
        }

        if (moved)
        {
            PushStatus();
        }
        return state;
    }

    /// <summary>The deployed site, if it has the gateway when one is named.</summary>
    private SiteEntry? Find(string site, string? gateway) =>
        _sites.TryGetValue(site, out var entry) && (gateway == null || entry.Gateways.Any(g => g.Id == gateway)) ? entry : null;

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        lock (_lock)
        {
            _client?.Dispose();
            (_client, _writer) = (null, null);
            _sites.Clear();
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }

            lock (_lock)
            {
                _client?.Dispose(); // one client at a time: the newest wins
                _client = client;
                _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                _sites.Clear();
            }
            _log("client connected");
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        try
        {
            using var reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
            while (await reader.ReadLineAsync(_stop.Token) is { } line)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }

                _log("<- " + line);
                try
                {
                    Handle(JsonNode.Parse(line) as JsonObject ?? throw new JsonException("not an object"));
                }
                catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
                {
                    _log($"bad message: {e.Message}");
                }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            lock (_lock)
            {
                if (_client == client)
                {
                    (_client, _writer) = (null, null);
                    _sites.Clear();
                }
            }
            client.Dispose();
            _log("client disconnected");
        }
    }

    private void Handle(JsonObject message)
    {
        var id = message["id"]?.DeepClone();
        var parameters = message["params"];
        switch (GatewayTokenCheck.Text(message["method"]))
        {
            case "hello":
                PushStatus();
                break;
            case "setloglevel":
                Reply(id, 0);
                break;
            case "deploy":
                Deploy(id, parameters as JsonObject);
                break;
            case "undeploy":
                lock (_lock) _sites.Clear();
                PushStatus();
                break;
            case "disconnect":
                var (site, gateway) = (GatewayTokenCheck.Text(parameters?["site-id"]), GatewayTokenCheck.Text(parameters?["gw-id"]));
                _ = Task.Run(() => Disconnect(site, gateway));
                break;
            case "send-to":
                ControlChannel(GatewayTokenCheck.Text(parameters?["site-id"]), parameters?["message"] as JsonObject);
                break;
            case "log-extra-info":
                Reply(id, true);
                break;
            case null:
                break; // a response to something sent here
            case var other:
                Reply(id, error: (-32601, $"Method not found: {other}"));
                break;
        }
    }

    private void Deploy(JsonNode? id, JsonObject? config)
    {
        var entries = (config?["sites"] as JsonArray ?? []).OfType<JsonObject>().Select(site => new SiteEntry(site)).ToList();
        lock (_lock)
        {
            var old = new Dictionary<string, SiteEntry>(_sites);
            _sites.Clear();
            foreach (var entry in entries)
            {
                // A site whose gateway is still offered keeps its "tunnel" (and its gateway login); dropped gateways stay down.
                var previous = old.GetValueOrDefault(entry.Name);
                entry.Dropped = previous?.Dropped ?? entry.Dropped;
                if (previous?.Gateway is { } gateway && previous.Status != "disconnected" && entry.Gateways.Any(g => g.Id == gateway))
                {
                    entry.ContinueFrom(previous);
                }
                else
                {
                    entry.Connect();
                }
                _sites[entry.Name] = entry;
            }
        }

        Reply(id, true);
        PushStatus();
    }

    /// <summary>
    /// Drops the site's tunnel to that gateway (the current one when null): "disconnected" there with its error, then, as
    /// the driver tries the next gateway, "pending" on the best gateway left; without one, each other gateway is tried once
    /// and fails with its error. Each report stands for RetryDelay; a redeploy, BringUp or a new client ends the round.
    /// </summary>
    private void Disconnect(string? site, string? gateway)
    {
        SiteEntry? entry;
        lock (_lock)
        {
            if (site == null || !_sites.TryGetValue(site, out entry) || (gateway ?? entry.Gateway) is not { } down)
            {
                return;
            }
            gateway = down;
            entry.Dropped.Add(gateway);
            if (entry.Gateway != gateway || entry.Status == "disconnected")
            {
                return; // the site is on another gateway, or has none
            }
            entry.Fail(gateway);
        }
        PushStatus();

        var others = new Queue<string>(entry.Gateways.Select(g => g.Id).Where(id => id != gateway));
        bool connecting;
        do
        {
            Thread.Sleep(RetryDelay);
            lock (_lock)
            {
                if (_sites.GetValueOrDefault(site) != entry || entry.Status != "disconnected")
                {
                    return; // redeployed, brought up or dropped with the client meanwhile
                }
                if (!(connecting = entry.Connect()))
                {
                    if (!others.TryDequeue(out var other))
                    {
                        return;
                    }
                    entry.Fail(other);
                }
            }
            PushStatus();
        } while (!connecting && others.Count > 0);
    }

    /// <summary>Plays the site's gateway: answers the client's control channel requests inside "send-to".</summary>
    private void ControlChannel(string? site, JsonObject? request)
    {
        if (site == null || request == null)
        {
            return;
        }

        string? gateway;
        lock (_lock)
        {
            gateway = _sites.TryGetValue(site, out var entry) && entry.Status != "disconnected" ? entry.Gateway : null;
        }
        if (gateway == null)
        {
            Notify("send-to-error", new JsonObject { ["id"] = ConfigId, ["siteId"] = site });
            return;
        }

        var method = GatewayTokenCheck.Text(request["method"]);
        var id = request["id"]?.DeepClone();
        if (method == null || id == null)
        {
            return; // the client's response to a gateway request, or a notification: nothing to answer
        }

        GatewayErrorCode? error = null;
        var cameUp = false;
        switch (method)
        {
            case "login":
                error = GatewayTokenCheck.Check(request["params"], site, login: true);
                lock (_lock)
                {
                    if (error == null && _sites.TryGetValue(site, out var entry) && entry.Gateway == gateway)
                    {
                        entry.LoggedIn = true;
                        cameUp = entry.Status == "pending";
                        entry.Status = "up";
                    }
                }
                break;
            case "update-tokens":
                error = LoggedIn(site)
                    ? GatewayTokenCheck.Check(request["params"], site, login: false)
                    : GatewayErrorCode.NoSession;
                break;
            case "unreachable-sites":
                break;
            default:
                SendToSite(site, Response(id, error: (-32601, $"Method not found: {method}")));
                return;
        }

        SendToSite(site, error is { } code ? Response(id, error: ((int)code, code.ToString())) : Response(id, true));
        if (error == null && method != "unreachable-sites")
        {
            ScheduleRenewals(site, request["params"]);
        }
        if (cameUp)
        {
            PushStatus();
        }
    }

    /// <summary>
    /// Like a gateway: sends token-renewal-notification {id, timeLeft} once for each token of a login or update-tokens
    /// 5 minutes before its exp (at once when less is left), unless a newer token of that kind or a new gateway came first.
    /// </summary>
    private void ScheduleRenewals(string site, JsonNode? tokens)
    {
        foreach (var kind in new[] { "claimsToken", "entitlementToken" })
        {
            if (GatewayTokenCheck.Payload(GatewayTokenCheck.Text(tokens?[kind])) is not { } payload ||
                GatewayTokenCheck.Text(payload["jti"]) is not { } tokenId ||
                payload["exp"] is not JsonValue exp || !exp.TryGetValue<long>(out var seconds))
            {
                continue;
            }

            Dictionary<string, string> renewals;
            lock (_lock)
            {
                if (!_sites.TryGetValue(site, out var entry) || entry.Renewals.GetValueOrDefault(kind) == tokenId)
                {
                    continue; // no such site, or this token's notification is already due or sent
                }
                renewals = entry.Renewals;
                renewals[kind] = tokenId;
            }

            var expiry = DateTimeOffset.FromUnixTimeSeconds(seconds);
            var due = expiry - RenewalLead - DateTimeOffset.UtcNow;
            _ = Task.Delay(due > TimeSpan.Zero ? due : TimeSpan.Zero, _stop.Token).ContinueWith(_ =>
            {
                lock (_lock)
                {
                    if (!_sites.TryGetValue(site, out var entry) || entry.Renewals != renewals || renewals[kind] != tokenId)
                    {
                        return;
                    }
                }
                var timeLeft = (int)Math.Max(0, (expiry - DateTimeOffset.UtcNow).TotalSeconds);
                SendGatewayRequest(site, "token-renewal-notification", new { id = tokenId, timeLeft });
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        }
    }

    /// <summary>True when the client's login on the site's current gateway succeeded.</summary>
    private bool LoggedIn(string site)
    {
        lock (_lock) return _sites.TryGetValue(site, out var entry) && entry.LoggedIn;
    }

    private bool SendToSite(string site, JsonObject message) =>
        Notify("send-to", new JsonObject { ["id"] = ConfigId, ["site-id"] = site, ["message"] = message });

    private void PushStatus()
    {
        JsonObject parameters;
        lock (_lock)
        {
            var sites = new JsonObject();
            foreach (var site in _sites.Values)
            {
                sites[site.Name] = new JsonObject
                {
                    ["status"] = site.Status,
                    ["gw-id"] = site.Gateway,
                    ["host"] = site.Host,
                    ["error"] = site.Status == "disconnected" && site.Gateway != null ? ConnectionClosed : 0,
                    ["nat-mode"] = site.Status == "disconnected" ? null : "direct"
                };
            }

            var first = _sites.Values.FirstOrDefault(s => s.Status != "disconnected");
            parameters = new JsonObject
            {
                ["id"] = ConfigId, ["sites"] = sites, ["ip4"] = first?.Ip4, ["ip6"] = first?.Ip6
            };
        }
        Notify("status", parameters);
    }

    /// <summary>A JSON-RPC response: the result, or the error (code, message) when given.</summary>
    private static JsonObject Response(JsonNode? id, JsonNode? result = null, (int Code, string Message)? error = null) =>
        error is { } e
            ? new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message } }
            : new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };

    /// <summary>Answers a client request; nothing for a notification (no id).</summary>
    private void Reply(JsonNode? id, JsonNode? result = null, (int Code, string Message)? error = null)
    {
        if (id != null)
        {
            Send(Response(id, result, error));
        }
    }

    private bool Notify(string method, JsonObject parameters) =>
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters });

    private bool Send(JsonObject message)
    {
        var line = message.ToJsonString();
        lock (_lock)
        {
            if (_writer == null)
            {
                return false;
            }
            try
            {
                _writer.WriteLine(line);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                return false;
            }
        }
        _log("-> " + line);
        return true;
    }

    private sealed class SiteEntry
    {
        public SiteEntry(JsonObject site)
        {
            Name = GatewayTokenCheck.Text(site["name"]) ?? "";
            Ip4 = GatewayTokenCheck.Text(site["allocated-ipv4"]);
            Ip6 = GatewayTokenCheck.Text(site["allocated-ipv6"]);
            Gateways = (site["gateways"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Select(g => (Id: GatewayTokenCheck.Text(g["id"]) ?? "", Address: GatewayTokenCheck.Text(g["address"]),
                    Weight: g["weight"] is JsonValue w && w.TryGetValue<int>(out var weight) ? weight : 0))
                .ToList();
        }

        public string Name { get; }
        public string? Ip4 { get; }
        public string? Ip6 { get; }
        public List<(string Id, string? Address, int Weight)> Gateways { get; }
        public HashSet<string> Dropped { get; set; } = new();
        public string Status { get; set; } = "disconnected";
        public string? Gateway { get; private set; }
        public string? Host { get; private set; }
        public bool LoggedIn { get; set; }

        /// <summary>"status gateway".</summary>
        public string State => $"{Status} {Gateway}";

        /// <summary>Token kind → id of its latest token on this gateway, whose renewal notification is due or sent.</summary>
        public Dictionary<string, string> Renewals { get; private set; } = new();

        /// <summary>Picks the highest-weight gateway not dropped: "pending" on it (true), or "disconnected" if none is left.</summary>
        public bool Connect()
        {
            LoggedIn = false;
            Renewals = new();
            var candidates = Gateways.Where(g => !Dropped.Contains(g.Id)).OrderByDescending(g => g.Weight).ToList();
            if (candidates.Count == 0)
            {
                Status = "disconnected";
                return false;
            }
            (Gateway, Host, Status) = (candidates[0].Id, candidates[0].Address, "pending");
            return true;
        }

        /// <summary>The tunnel to the gateway failed: "disconnected" there (with its error).</summary>
        public void Fail(string gateway)
        {
            (Gateway, Host, Status, LoggedIn, Renewals) = (gateway, Gateways.First(g => g.Id == gateway).Address, "disconnected", false, new());
        }

        public void ContinueFrom(SiteEntry previous)
        {
            (Gateway, Status, LoggedIn, Dropped, Renewals) =
                (previous.Gateway, previous.Status, previous.LoggedIn, previous.Dropped, previous.Renewals);
            Host = Gateways.First(g => g.Id == Gateway).Address;
        }
    }
}
