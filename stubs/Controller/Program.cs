// Stand-in for the product's controller, written from the client's callers: the program.
// Usage: dotnet run --project stubs/Controller -- [--port 8443] [--config controller.json] [--idp-port <port>]
// (--idp-port: the plain HTTP port of the OIDC identity providers, by default a free one).
// Prints the profile link of each identity provider, then serves until Ctrl+C or SIGTERM. Console commands:
// `rotate-ca` (with "nextCa": true: the next CA becomes the CA and issues the server certificate), `approve <user>` and
// `deny <user>` (answer the user's waiting on-boarding push); with "gatewayTunnels": true also `send <site> <method> <json>`
// (a gateway request to the client through the site's tunnel), `down <site>` and `up <site>` (its gateways stop and start).
using System.Runtime.InteropServices;
using Vpnd;

namespace Stubs.Controller;

internal static class Program
{
    private const string Usage = "commands: rotate-ca | approve <user> | deny <user>";
    private const string TunnelUsage = " | " + GatewayCommand.Usage + " | down <site> | up <site>";

    private static int Main(string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

        var port = int.Parse(Option("--port") ?? "8443");
        using var standIn = ControllerStandIn.Start(port, Option("--config") is { } path ? StandInConfig.Load(path) : null,
            Console.WriteLine, int.Parse(Option("--idp-port") ?? "0"));

        Console.WriteLine($"Controller stand-in on {standIn.BaseUrl} — CA fingerprint {standIn.CaFingerprint}");
        if (standIn.OidcBaseUrl != null)
        {
            Console.WriteLine($"OIDC identity providers on {standIn.OidcBaseUrl}");
        }
        foreach (var provider in standIn.Config.IdentityProviders)
        {
            Console.WriteLine($"Profile link ({provider.Type} '{provider.Name}'): {standIn.GetProfileLink(provider.Name)}");
        }

        Console.WriteLine($"Users: {string.Join(", ", standIn.Config.Users.Select(user => user.Username))}; logs go to {standIn.LogsFolder}");
        Console.WriteLine(standIn.Tunnels != null ? Usage + TunnelUsage : Usage);

        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); });
        new Thread(() => ReadCommands(standIn)) { IsBackground = true }.Start();
        stop.Wait();
        return 0;
    }

    /// <summary>Runs each console line as a command until standard input ends.</summary>
    private static void ReadCommands(ControllerStandIn standIn)
    {
        while (Console.ReadLine() is { } line)
        {
            switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                case []:
                    break;
                case ["rotate-ca"]:
                    try
                    {
                        standIn.RotateCa();
                        Console.WriteLine($"The next CA is the CA now: fingerprint {standIn.CaFingerprint}; open connections closed.");
                    }
                    catch (InvalidOperationException e)
                    {
                        Console.WriteLine(e.Message);
                    }

                    break;
                case [var answer and ("approve" or "deny"), var user]:
                    Console.WriteLine(standIn.AnswerPush(user, answer == "approve") ? $"push of '{user}': {answer}" : $"no push waits for '{user}'");
                    break;
                case ["send", ..] when standIn.Tunnels != null:
                    try
                    {
                        var command = GatewayCommand.Parse(line)!;
                        Console.WriteLine(standIn.Tunnels.Send(command) ? "sent" : $"no tunnel of '{command.Site}' is open");
                    }
                    catch (FormatException e)
                    {
                        Console.WriteLine(e.Message);
                    }

                    break;
                case [var change and ("down" or "up"), _, ..] when standIn.Tunnels != null:
                    var site = line.Trim()[(change.Length + 1)..].Trim();
                    Console.WriteLine((change == "down" ? standIn.Tunnels.Down(site) : standIn.Tunnels.Up(site))
                        ? $"gateways of '{site}': {change}" : $"no site '{site}'");
                    break;
                default:
                    Console.WriteLine(standIn.Tunnels != null ? Usage + TunnelUsage : Usage);
                    break;
            }
        }
    }
}
