using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Proxy;
using Shared.Service;
using Shared.Utility;

namespace Shared.Client.App;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Contains("--help") || args.Contains("-h"))
        {
            Console.WriteLine(ProgramOptions.Usage);
            return 0;
        }

        ProgramOptions options;
        try
        {
            options = ProgramOptions.Parse(args);
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine(ProgramOptions.Usage);
            return 2;
        }

        var logger = new CompositeLogger(new ConsoleLog(), new FileLog(options.LogDirectory, options.Headless ? "service" : "client"));
        Log.Logger = logger;
        Log.Level = options.LogLevel;
        App.RegisterAppExceptionHandler();

        using var stop = new CancellationTokenSource();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        await RunAsync(options, stop.Token);
        logger.Dispose();
        return 0;

        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            Log.Info($"{context.Signal} received: shutting down.");
            stop.Cancel();
        }
    }

    /// <summary>
    /// Builds the desktop client or the headless service of the options and runs it until it quits or <paramref name="stop"/> fires.
    /// </summary>
    public static async Task RunAsync(ProgramOptions options, CancellationToken stop)
    {
        var settingsManager = new FileSettingsManager(options.SettingsDirectory) { IsService = options.Headless, IsWeb = options.Web };
        var secureStorage = new FileSecureStorage(options.SecureStorageDirectory);
        var webStorage = new WebSecureStorage();
        var appConfig = new AppConfiguration(settingsManager, options.Web ? webStorage : secureStorage)
        {
            SystemInformationProvider = options.Web
                ? new WebSystemInformationProvider(options.LogDirectory)
                : new LinuxSystemInformationProvider(options.LogDirectory),
            DeviceScriptHandler = new DeviceScriptHandler(settingsManager, [new ShellScriptExtensionHandler()]),
            PlatformTools = options.Headless ? new AlwaysOnHeadlessPlatformTools() : new NullPlatformTools()
        };
        if (!options.Headless)
        {
            appConfig.ShortcutHandler = options.Web ? new WebShortcutHandler() : new BasicShortcutHandler();
            appConfig.Fido2Handler = new Fido2Handler(options.Web ? new Fido2NullCommunication() : new Fido2ShimCommunication());
        }

        // The Lite client's sessions share one proxy device: its native proxy listens as long as the program runs.
        var proxyDevice = options.Lite ? new ProxyVpnDevice(new GnomeProxyAutoConfig(), listenPort: options.ProxyPort, listenPacScriptPort: options.PacPort) : null;
        var logicFactory = proxyDevice != null
            ? LogicFactory.Proxy(appConfig, () => new ProxyVpnDriver(proxyDevice),
                new LinuxVersionUpdateLogic(settingsManager, Path.Combine(options.WorkingDirectory, "update")))
            : options.Web
                ? LogicFactory.Web(appConfig, new TcpTextCommunicationFactory(options.VpnDriverAddress))
                : new LogicFactory(appConfig, new TcpTextCommunicationFactory(options.VpnDriverAddress),
                    options.Headless ? new NullVersionUpdateLogic() : new LinuxVersionUpdateLogic(settingsManager, Path.Combine(options.WorkingDirectory, "update")),
                    options.Headless ? ClientType.Headless : ClientType.Full);
        webStorage.OnChanged += logicFactory.StatusProvider.SendStoredSettings;

        if (options.Headless)
        {
            Filesystem.CreateDirectory(options.WorkingDirectory);
            using var service = new ServiceApp(logicFactory.StatusProvider, new UnixSocketServerFactory(),
                new FileConfiguratorManager(options.SettingsDirectory, settingsManager, secureStorage),
                appConfig.PlatformTools, logicFactory, options.WorkingDirectory);
            using var registration = stop.Register(logicFactory.StatusProvider.Shutdown);
            await service.StartService(blocking: true);
        }
        else
        {
            using var app = new App(logicFactory,
                new TcpServiceListenerFactory(logicFactory.EmpowerLiveAppFactory, options.UiPort, App.DefaultQuitOnConnectionLost));
            using var registration = stop.Register(logicFactory.StatusProvider.Shutdown);
            await app.RunUntilExit();
        }

        Log.Info("Stopped.");
    }
}
