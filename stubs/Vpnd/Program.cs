// Stand-in for the VPN driver service ("vpnd") and the gateways' control channel, written from the client's callers.
// Usage: dotnet run --project stubs/Vpnd -- [--port 29002]
// Console commands: `send <site> <method> <json>` (a gateway request to the client, see GatewayCommand),
// `notify <method> [<json>]` (a notification of the driver itself), `down <site> [<gateway>]` (the gateway goes down: it
// is reported disconnected, then the site moves to its next gateway, or is disconnected without one) and
// `up <site> [<gateway>]` (the gateway, or every gateway of the site, comes back: a site without one connects again).
using System.Text.Json;
using System.Text.Json.Nodes;
using Vpnd;

const string usage = "commands: " + GatewayCommand.Usage + " | notify <method> [<json>] | down <site> [<gateway>] | up <site> [<gateway>]";
var portIndex = Array.IndexOf(args, "--port");
var port = portIndex >= 0 && portIndex + 1 < args.Length ? int.Parse(args[portIndex + 1]) : VpndStandIn.DefaultPort;
using var vpnd = VpndStandIn.Start(port, Console.WriteLine);
Console.WriteLine($"vpnd stand-in listening on 127.0.0.1:{vpnd.Port}");
Console.WriteLine(usage);

while (Console.ReadLine() is { } line)
{
    var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (parts)
        {
            case []:
                break;
            case ["send", _]:
                var command = GatewayCommand.Parse(line)!;
                Console.WriteLine(vpnd.SendGatewayRequest(command.Site, command.Method, command.Parameters)
                    ? "sent" : $"no client connected or no site '{command.Site}'");
                break;
            case ["notify", var rest]:
                var notification = rest.Split(' ', 2);
                Console.WriteLine(vpnd.SendDriverNotification(notification[0], notification.Length > 1 ? JsonNode.Parse(notification[1]) : null)
                    ? "sent" : "no client connected");
                break;
            case [var change and ("down" or "up"), var rest]:
                // The longest deployed site name that the rest starts with; a gateway name may follow.
                var site = vpnd.Sites.Where(name => rest == name || rest.StartsWith(name + " ")).MaxBy(name => name.Length);
                var gateway = site == null || rest.Length == site.Length ? null : rest[(site.Length + 1)..].Trim();
                var state = site == null ? null : change == "down" ? vpnd.TakeDown(site, gateway) : vpnd.BringUp(site, gateway);
                Console.WriteLine(state != null ? $"{site}: {state}" : site == null ? $"no site '{rest}' deployed" : $"no gateway '{gateway}' in '{site}'");
                break;
            default:
                Console.WriteLine(usage);
                break;
        }
    }
    catch (Exception e) when (e is FormatException or JsonException)
    {
        Console.WriteLine(e.Message);
    }
}

await Task.Delay(Timeout.Infinite); // standard input closed: serve until killed
