// Stand-in for the product's controller, written from the client's callers: the program.
// Usage: dotnet run --project stubs/Controller -- [--port 8443] [--config controller.json]
// Prints the profile link of each identity provider, then serves until Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;

namespace Stubs.Controller;

internal static class Program
{
    private static int Main(string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

        var port = int.Parse(Option("--port") ?? "8443");
        using var standIn = ControllerStandIn.Start(port, Option("--config") is { } path ? StandInConfig.Load(path) : null, Console.WriteLine);

        Console.WriteLine($"Controller stand-in on {standIn.BaseUrl} — CA fingerprint {standIn.CaFingerprint}");
        foreach (var provider in standIn.Config.IdentityProviders)
        {
            Console.WriteLine($"Profile link ({provider.Type} '{provider.Name}'): {standIn.GetProfileLink(provider.Name)}");
        }

        Console.WriteLine($"Users: {string.Join(", ", standIn.Config.Users.Select(user => user.Username))}; logs go to {standIn.LogsFolder}");

        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); });
        stop.Wait();
        return 0;
    }
}
