/*
 * Hosts the client process on top of ApplicationContext. RunUntilExit waits for the business logic
 * to become ready and start, then creates a service listener from the injected factory, then
 * blocks until the logic task ends. The single _serviceListener field is shared by Dispose,
 * RestartServiceListener and the ping check. Each replacement unhooks the old listener's
 * OnShutdown from ShutdownBusinessLogic before disposing it. RestartServiceListenerIfNeededAsync
 * creates a listener when none exists, and otherwise restarts it only after repeated failed pings.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Extensions;


namespace Shared.Client.App;

public class App : ApplicationContext
{
    private const bool _isDebug = false;
    private readonly IServiceListenerFactory _serviceListenerFactory;

    public App(LogicFactory logicFactory, IServiceListenerFactory serviceListenerFactory) : base(logicFactory)
    {
        _serviceListenerFactory = serviceListenerFactory;
    }

    public static void RegisterAppExceptionHandler()
    {
        AppDomain currentDomain = AppDomain.CurrentDomain;
        // Process-wide: every unhandled exception in the AppDomain is logged as fatal, and the
        // handler does nothing beyond logging it.
        currentDomain.UnhandledException += (_, args) =>
        {
            var e = (Exception)args.ExceptionObject;

            Log.Fatal(LogExtensions.CreateCallerLog(nameof(App), $"Unhandled exception '{e}"));
        };
    }
    
    /// <summary>
    /// Always invokes func and returns its value, whatever the build.
    /// </summary>
    public static TReturnType EvaluateIfRelease<TReturnType>(Func<TReturnType> func) 
    {
        return func();
    }

    public const bool DefaultQuitOnConnectionLost = true;
    private IServiceListener? _serviceListener;

    public override void Dispose()
    {
        if (_serviceListener != null)
        {
            _serviceListener.OnShutdown -= ShutdownBusinessLogic;
            _serviceListener.Dispose();
            // Clearing the field makes a later RestartServiceListenerIfNeededAsync build a new
            // listener instead of pinging a disposed one.
            _serviceListener = null;
        }
        base.Dispose();
    }
    public async Task RestartServiceListenerIfNeededAsync()
    {
        if (_serviceListener == null)
        {
            RestartServiceListener();
        }
        else
        {
            await CheckServiceListenerAsync();
        }
    }

    /// <summary>
    /// Pings up to three times with argument 1000, pausing 1000 ms after the first and second
    /// failures but not the third, then restarts the listener; a successful ping on any attempt
    /// returns at once.
    /// </summary>
    private async Task CheckServiceListenerAsync()
    {
        var retryCount = 0;
        int maxRetries = 2;
        while (retryCount < 3)
        {
#pragma warning disable CS8602 // Dereference of a possibly null reference.
            // Only reached from the non-null branch of RestartServiceListenerIfNeededAsync, so the
            // field is set unless another call clears it meanwhile.
            if (await _serviceListener.PingAsync(1000).ConfigureAwait(false))
#pragma warning restore CS8602 // Dereference of a possibly null reference.
            {
                return;
            }

            if (retryCount < maxRetries)
            {
                await Task.Delay(1000).ConfigureAwait(false);
            }
            retryCount += 1;
        }
        Log.Warn("Failed to ping UI - restarting service listener");
        RestartServiceListener();
    }

    public void RestartServiceListener()
    {
        if (_serviceListener != null)
        {
            _serviceListener.OnShutdown -= ShutdownBusinessLogic;
            _serviceListener.Dispose();
        }
        // Subscribing before Start ensures any OnShutdown raised once the listener runs reaches
        // ShutdownBusinessLogic.
        _serviceListener = _serviceListenerFactory.CreateServiceListener();
        _serviceListener.OnShutdown += ShutdownBusinessLogic;
        _serviceListener.Start();
    }
    public async Task RunUntilExit()
    {
        // Order matters: the logic task is launched before the listener exists, and
        // WaitForBusinessLogicThread then blocks this thread until that task finishes.
        await StartBusinessLogic();
        RestartServiceListener();
        WaitForBusinessLogicThread();
    }
}
