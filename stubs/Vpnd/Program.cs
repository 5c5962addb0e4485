// Stand-in for the VPN driver service ("vpnd") and the gateways' control channel, written from the client's callers.
// Usage: dotnet run --project stubs/Vpnd -- [--port 29002]
// Type `display-message <site> <text>` to push a gateway's display-message to the client.
using Vpnd;

var portIndex = Array.IndexOf(args, "--port");
var port = portIndex >= 0 && portIndex + 1 < args.Length ? int.Parse(args[portIndex + 1]) : VpndStandIn.DefaultPort;
using var vpnd = VpndStandIn.Start(port, Console.WriteLine);
Console.WriteLine($"vpnd stand-in listening on 127.0.0.1:{vpnd.Port}");

while (Console.ReadLine() is { } line)
{
    if (line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries) is ["display-message", var site, var text])
    {
        var sent = vpnd.SendGatewayRequest(site, "display-message", new { message = text, actionIdentifier = Guid.NewGuid().ToString() });
        Console.WriteLine(sent ? "sent" : $"no client connected or no site '{site}'");
    }
    else if (line.Trim().Length > 0)
    {
        Console.WriteLine("usage: display-message <site> <text>");
    }
}

await Task.Delay(Timeout.Infinite); // standard input closed: serve until killed
