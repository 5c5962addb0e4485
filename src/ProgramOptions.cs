using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Shared.Debug;

namespace Shared.Client.App;

/// <summary>
/// The command line of the client. Folders default to <c>~/.evsatix/…</c>.
/// </summary>
public class ProgramOptions
{
    public const string Usage = """
        Usage: Security [--headless | --web | --lite] [--proxy-port PORT] [--pac-port PORT] [--settings-dir DIR] [--secure-dir DIR] [--log-dir DIR] [--working-dir DIR]
                        [--ui-port PORT] [--vpnd-address IP:PORT] [--log-level Dump|Trace|Debug|Info|Warn|Error|Fatal]
          --headless       run as the headless service, configured through <working dir>/service.sock
          --web            run as the web client: the UI (the browser) keeps the secure storage
          --lite           run as the Lite client: a local HTTP proxy through the gateways' tunnels, no VPN driver
          --proxy-port     first port the Lite client's HTTP proxy tries (default 3128, then the next 9)
          --pac-port       first port the Lite client's PAC server tries (default 3198, then the next 9)
          --settings-dir   settings.json and headless.json        (default ~/.evsatix/settings)
          --secure-dir     secure storage, one file per entry     (default ~/.evsatix/secure)
          --log-dir        client.log or service.log              (default ~/.evsatix/logs)
          --working-dir    folder of service.sock                 (default ~/.evsatix/run)
          --ui-port        loopback port the UI connects to       (default 29000)
          --vpnd-address   loopback TCP address of the VPN driver (default 127.0.0.1:29002)
          --log-level      default Info
        """;

    public bool Headless { get; private set; }
    public bool Web { get; private set; }
    public bool Lite { get; private set; }
    public ushort ProxyPort { get; private set; } = 3128;
    public ushort PacPort { get; private set; } = 3198;
    public string SettingsDirectory { get; private set; }
    public string SecureStorageDirectory { get; private set; }
    public string LogDirectory { get; private set; }
    public string WorkingDirectory { get; private set; }
    public int UiPort { get; private set; } = 29000;
    public IPEndPoint VpnDriverAddress { get; private set; } = new(IPAddress.Loopback, 29002);
    public LogLevel LogLevel { get; private set; } = LogLevel.Info;

    private ProgramOptions(string home)
    {
        SettingsDirectory = Path.Combine(home, "settings");
        SecureStorageDirectory = Path.Combine(home, "secure");
        LogDirectory = Path.Combine(home, "logs");
        WorkingDirectory = Path.Combine(home, "run");
    }

    /// <exception cref="ArgumentException">An unknown option, or a missing or wrong value.</exception>
    public static ProgramOptions Parse(IReadOnlyList<string> args)
    {
        var options = new ProgramOptions(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".evsatix"));
        for (var i = 0; i < args.Count; i++)
        {
            var option = args[i];
            string Value() => ++i < args.Count ? args[i] : throw new ArgumentException($"Option '{option}' needs a value.");
            try
            {
                switch (option)
                {
                    case "--headless": options.Headless = true; break;
                    case "--web": options.Web = true; break;
                    case "--lite": options.Lite = true; break;
                    case "--proxy-port": options.ProxyPort = ushort.Parse(Value()); break;
                    case "--pac-port": options.PacPort = ushort.Parse(Value()); break;
                    case "--settings-dir": options.SettingsDirectory = Path.GetFullPath(Value()); break;
                    case "--secure-dir": options.SecureStorageDirectory = Path.GetFullPath(Value()); break;
                    case "--log-dir": options.LogDirectory = Path.GetFullPath(Value()); break;
                    case "--working-dir": options.WorkingDirectory = Path.GetFullPath(Value()); break;
                    case "--ui-port": options.UiPort = ushort.Parse(Value()); break;
                    case "--vpnd-address": options.VpnDriverAddress = IPEndPoint.Parse(Value()); break;
                    case "--log-level": options.LogLevel = Enum.Parse<LogLevel>(Value(), true); break;
                    default: throw new ArgumentException($"Unknown option '{option}'.");
                }
            }
            catch (Exception e) when (e is FormatException or OverflowException)
            {
                throw new ArgumentException($"Option '{option}': {e.Message}");
            }
        }

        if (new[] { options.Headless, options.Web, options.Lite }.Count(mode => mode) > 1)
        {
            throw new ArgumentException("'--headless', '--web' and '--lite' exclude each other.");
        }

        return options;
    }
}
