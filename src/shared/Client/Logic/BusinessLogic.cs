/*
 * Drives the client through an idle, a setup and a profile state with a polling loop. StartAsync
 * runs passes until stopped: each pass first applies any queued state, then lets the current state
 * process with the current time, then sleeps. Every switch goes through the current state's
 * DoTransitionAsync, which can refuse it, and the state field changes only when the switch is
 * accepted. Status and setup events never switch directly: they queue a state or clear the queue,
 * so the switch happens at the start of the next pass.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic;

public class BusinessLogic : IStateLogic, IDisposable
{
    private readonly SetupLogic _setupLogic;
    private readonly StatusProvider _statusProvider;
    private readonly SessionCollectionLogic _sessionCollectionLogic;
    private readonly int _processLoopWait;
    private readonly bool _waitForReady;
    /// <summary>
    /// Current state. It starts as idle and is replaced only by UpdateInternalStateAsync after the
    /// old state accepts the switch.
    /// </summary>
    private BusinessLogicState _internalState;
    /// <summary>
    /// Pending switch, applied and cleared at the start of the next loop pass. A later QueueState
    /// overwrites an earlier one that has not been applied yet.
    /// </summary>
    private BusinessLogicState? _queuedState;

    public static BusinessLogic Create(SetupLogic setupLogic, StatusProvider statusProvider, SessionCollectionLogic sessionCollectionLogic, int processLoopWait, bool waitForReady = true)
    {
        return new BusinessLogic(setupLogic, statusProvider, sessionCollectionLogic, processLoopWait, waitForReady);
    }

    public async Task WaitForReady()
    {
        // When the flag is set this returns at once. Otherwise it moves straight to SetupState,
        // which idle always accepts.
        if (_waitForReady)
        {
            return;
        }
        await UpdateInternalStateAsync(new SetupState(this));
    }

    /// <summary>
    /// Loop flag, cleared by Shutdown, Dispose and the shutdown event. The loop exits only after
    /// the pass in progress finishes.
    /// </summary>
    private bool _keepRunning = true;

    private BusinessLogic(SetupLogic setupLogic, StatusProvider statusProvider, SessionCollectionLogic sessionCollectionLogic, int processLoopWait, bool waitForReady = true)
    {
        _internalState = new IdleState(this);
        _processLoopWait = processLoopWait;
        _waitForReady = waitForReady;
        _setupLogic = setupLogic;
        _setupLogic.OnSetupWillBeUpdated += HandleOnSetupWillBeUpdated;
        _sessionCollectionLogic = sessionCollectionLogic;
        _statusProvider = statusProvider;
        _statusProvider.OnReady += HandleOnReady;
        _statusProvider.OnCleanUpState += HandleOnCleanUpState;
        _statusProvider.OnShutdown += HandleOnShutdown;
    }

    public void Dispose()
    {
        // Sessions are disposed first, then the loop is told to stop, then the handlers are
        // detached so no further events queue states.
        Log.Debug("Begin dispose");
        _sessionCollectionLogic.Dispose();
        Shutdown();
        _setupLogic.OnSetupWillBeUpdated -= HandleOnSetupWillBeUpdated;
        _statusProvider.OnReady -= HandleOnReady;
        _statusProvider.OnCleanUpState -= HandleOnCleanUpState;
        _statusProvider.OnShutdown -= HandleOnShutdown;
        Log.Debug("Dispose completed");
        GC.SuppressFinalize(this);
    }

    public void Shutdown()
    {
        _keepRunning = false;
    }

    public async Task StartAsync()
    {
        while (_keepRunning)
        {
            var currentTime = Time.GetTimeInSecondsSinceStart();
            await ProcessAsync(currentTime);
            // Thread.Sleep blocks the calling thread for _processLoopWait milliseconds between
            // passes.
            Thread.Sleep(_processLoopWait);
        }
    }

    private async Task ProcessAsync(Time currentTime)
    {
        // The queued state is applied before processing, so a newly entered state already
        // processes in the same pass.
        await UpdateToQueuedStateAsync();
        await _internalState.ProcessAsync(currentTime);
    }

    public async Task ProcessSetupAsync(Time currentTime)
    {
        var setupFinished = _setupLogic.Process(currentTime);
        // Once setup is finished and the loop is still running, it switches directly to
        // ProfileState, which SetupState accepts.
        if (!setupFinished || !_keepRunning)
        {
            return;
        }

        await UpdateInternalStateAsync(new ProfileState(this));
    }

    public async Task ProcessProfileAsync(Time currentTime)
    {
        var stillHasProfile = await _sessionCollectionLogic.ProcessAsync(currentTime);
        if (stillHasProfile)
        {
            return;
        }

        // The switch is queued because this runs inside the current state's ProcessAsync. It takes
        // effect on the next pass.
        QueueState(new SetupState(this));
    }

    public Task PrepareStateAsync(IInternalState internalState)
    {
        Log.Debug("Prepare state '" + internalState.PrintClassName() + "'");
        // The current state is sent on every entry into ProfileState, but on entry into SetupState
        // only when setup is not yet created and no migration is pending.
        if ((internalState is SetupState && !_statusProvider.AppSettings.Setup.Created && !_setupLogic.WillMigrate) || internalState is ProfileState)
        {
            _statusProvider.SendCurrentState();
        }

        return Task.CompletedTask;
    }

    public void DiscardState(IInternalState internalState)
    {
        Log.Debug("Discard state '" + internalState.PrintClassName() + "'");
    }

    private void QueueState(BusinessLogicState queuedState)
    {
        Log.Debug("Queuing state '" + queuedState.PrintClassName() + "'");
        _queuedState = queuedState;
    }

    private async Task UpdateToQueuedStateAsync()
    {
        if (_queuedState == null)
        {
            return;
        }

        Log.Debug($"Queued state ['{_queuedState}']");

        // The queue is cleared even when the switch is refused, so a refused queued state is
        // dropped.
        await UpdateInternalStateAsync(_queuedState);
        _queuedState = null;
    }

    private async Task UpdateInternalStateAsync(BusinessLogicState newState)
    {
        if (!await _internalState.DoTransitionAsync(newState))
        {
            return;
        }

        // Logged before the assignment, so 'prev' still shows the state being left.
        Log.Debug($"NewLogicState ['{newState}', prev '{_internalState}']");
        _internalState = newState;
    }

    private void HandleOnReady()
    {
        // A ready event only matters while idle. Ready events that arrive after leaving idle are
        // ignored.
        if (_internalState is IdleState)
        {
            QueueState(new SetupState(this));
        }
    }

    private void HandleOnCleanUpState()
    {
        _queuedState = null;
    }

    private void HandleOnShutdown()
    {
        Log.Debug("Shutdown requested");
        _keepRunning = false;
    }

    private void HandleOnSetupWillBeUpdated()
    {
        // A setup update while in profile queues a return to setup. In idle or setup it is
        // ignored.
        if (_internalState is IdleState or SetupState)
        {
            return;
        }

        QueueState(new SetupState(this));
    }
}
