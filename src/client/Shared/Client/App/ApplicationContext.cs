/*
 * Owns the business logic made by the LogicFactory and drives its lifetime. StartBusinessLogic
 * waits for readiness, logs process and host details, enables shim logging at debug level, and
 * starts the logic on the thread pool. The task is kept so WaitForBusinessLogicThread can block on
 * it later. Subclasses call these protected steps in their own order.
 */
using System;
using static System.Environment;
using System.Net;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Ssl;
using Shared.Utility.Version;
using static Shared.FIDO2.Fido2Wrapper;
using static Shared.Ssl.SslWrapper;

namespace Shared.Client.App;

public class ApplicationContext : IDisposable
{
    /// <summary>
    /// Static fields keep one delegate instance per wrapper referenced for the whole process while
    /// the native shims may call it.
    /// </summary>
    private static readonly SslWrapper.LogCallback ShimLogCallback = LogFunction;
    private static readonly Fido2Wrapper.LogCallback ShimFido2LogCallback = LogFunction;
    private readonly BusinessLogic _businessLogic;
    private readonly Os _osInformation;
    private Task? _businessLogicTask;
    
    protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true)
    {
        _businessLogic = logicFactory.CreateBusinessLogic(waitForReady);
        _osInformation = logicFactory.OsInformation;
    }
    
    public virtual void Dispose()
    {
        if(_businessLogic == null) return;
        _businessLogic.Shutdown();
        _businessLogic.Dispose();
    }
    
    protected void ShutdownBusinessLogic()
    {
        Log.Debug("Shutdown business logic");
        _businessLogic?.Shutdown();
    }

    protected async Task StartBusinessLogic()
    {
        await _businessLogic.WaitForReady();
        Log.Info("Process starting.");
        Log.Info($"Running as user '{UserName}'.");
        Log.Info($"Client Version: {ApplicationVersion.Current()?.Version}");
        Log.Info($"OS Information: {_osInformation.Name} {_osInformation.Version}");
        Log.Info($"Runtime Version: {Environment.Version}");
        Log.Info($"Hostname: {MachineName}");
        Log.Info($"DNS Hostname: {Dns.GetHostName()}");
        
        SetShimLogging();
        Log.Info($"Using: {shim_get_ssl_version()}");
        // Not awaited: the method returns once the task is queued, and any exception from
        // StartAsync surfaces only when WaitForBusinessLogicThread waits on it.
        _businessLogicTask = Task.Run(() => _businessLogic.StartAsync());
        
        Log.Debug("BusinessLogic Thread ended");
    }

    private static void SetShimLogging()
    {
        if (Log.Level > LogLevel.Debug)
            return;

        shim_set_log_callback(ShimLogCallback, ShimLogLevel.Level2);
        shim_fido2_set_log_callback(ShimFido2LogCallback, Fido2ShimLogLevel.Level2);
    }

    private static void LogFunction(string text)
    {
        Log.Debug($"SHIM: '{text}'");
    }
    
    protected void WaitForBusinessLogicThread()
    {
        Log.Debug("Waiting for logic thread to end");

        // Returns at once if StartBusinessLogic has not yet stored a task.
        if (_businessLogicTask == null)
            return;

        // Blocks the calling thread; GetResult rethrows the task's exception directly rather than
        // wrapped in an AggregateException.
        _businessLogicTask.GetAwaiter().GetResult();

        Log.Debug("Logic thread ended");
    }

}
