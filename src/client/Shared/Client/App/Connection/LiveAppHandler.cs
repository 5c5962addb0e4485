/*
 * Tracks UI connections to the client service. Each incoming text-message channel is wrapped in an
 * EmpowerLiveApp built by the factory, and the live ones are kept in a list guarded by a single
 * lock. CreateLiveApp admits a connection (only one unless multiple connections are allowed),
 * subscribes to its disconnect event and starts it. The disconnect path removes and disposes the
 * connection; when configured to quit on connection loss and no connections remain, it arms a
 * ten-second timer that requests shutdown, which a new connection cancels. Dispose stops this
 * reaction and can optionally dispose every connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Factory;
using Shared.Debug;

namespace Shared.Client.App.Connection
{
    public class LiveAppHandler
    {
        private readonly EmpowerLiveAppFactory _empowerLiveAppFactory;
        private readonly bool _quitOnConnectionLost;
        private readonly Action _requestShutdown;
        private readonly bool _allowMultipleConnections;

        /// <summary>
        /// Once set, disconnects no longer remove connections, dispose them or schedule a shutdown.
        /// </summary>
        private bool _disposing;
        /// <summary>
        /// One-shot timer created by DelayedShutdown; it is non-null only while a shutdown is
        /// pending.
        /// </summary>
        private Timer _delayTimer;
        private readonly List<EmpowerLiveApp> _connections;
        private readonly object _lock;

        public LiveAppHandler(
            EmpowerLiveAppFactory empowerLiveAppFactory,
            bool quitOnConnectionLost,
            Action requestShutdown,
            bool allowMultipleConnections = false)
        {
            _empowerLiveAppFactory = empowerLiveAppFactory;
            _quitOnConnectionLost = quitOnConnectionLost;
            _requestShutdown = requestShutdown;
            _allowMultipleConnections = allowMultipleConnections;
            _connections = new List<EmpowerLiveApp>();
            _lock = new object();
        }

        /// <summary>
        /// Without killConnections the connections stay open, but their later disconnects are
        /// ignored because _disposing is already set.
        /// </summary>
        public void Dispose(bool killConnections)
        {
            _disposing = true;
            if (killConnections)
            {
                KillConnections();
            }
        }

        private void KillConnections()
        {
            lock (_lock)
            {
                foreach (EmpowerLiveApp connection in _connections)
                {
                    connection.Dispose();
                }
                _connections.Clear();
            }
        }

        public IDisposable CreateLiveApp(ITextMessageCommunication communication)
        {
            lock (_lock)
            {
                // With the single-connection limit and one connection already live, null is
                // returned instead of a connection, so callers must handle null.
                if (!_allowMultipleConnections && _connections.Count > 0)
                {
                    Log.Warn("Rejected incoming UI connection because a UI connection is already active.");
                    return null;
                }
                // Disposing the pending timer cancels a scheduled shutdown, since the UI has come
                // back before the ten seconds ran out.
                _delayTimer?.Dispose();
                _delayTimer = null;
                EmpowerLiveApp connection = _empowerLiveAppFactory.Create(communication);
                StartLiveAppConnection(connection);
                return connection;
            }
        }

        private void StartLiveAppConnection(EmpowerLiveApp liveApp)
        {
            lock (_lock)
            {
                _connections.Add(liveApp);
            }

            StartConnectionWorker(liveApp);
            Log.Info("UI has connected to service.");
        }

        private void StartConnectionWorker(EmpowerLiveApp liveApp)
        {
            // Subscribed before Start so that a disconnect raised as soon as listening begins
            // still reaches TearDownLiveApp.
            liveApp.OnDisconnect += () =>
            {
                Log.Info("UI connection has disconnected.");
                TearDownLiveApp(liveApp);
            };
            liveApp.Start();
        }

        private void TearDownLiveApp(EmpowerLiveApp liveApp)
        {
            bool wasActive = false;
            if (!_disposing)
            {
                lock (_lock)
                {
                    // Remove returns false for a connection already torn down or cleared by
                    // KillConnections, so a repeated disconnect neither schedules a second
                    // shutdown nor disposes twice.
                    wasActive = _connections.Remove(liveApp);
                }
            }
            if (_disposing || !wasActive) return;
            if (_quitOnConnectionLost)
            {
                lock (_lock)
                {
                    // Shutdown is scheduled only when the last connection goes; with two
                    // connections, losing one leaves the other serving.
                    if (_connections.Count == 0)
                    {
                        DelayedShutdown();
                    }
                }
            }
            if (!_disposing)
            {
                liveApp.Dispose();
            }
        }

        public Task<bool> PingAsync(int timeoutMilliseconds)
        {
            // Only the first connection in the list is pinged; with no connection the result is
            // false without any network call.
            EmpowerLiveApp connection = FetchConnection();
            if (connection != null)
            {
                return connection.PingAsync(timeoutMilliseconds);
            }
            Log.Debug("Ping requested but no UI connection is available.");
            return Task.FromResult(false);
        }

        // Note that the mechanisms for checking that a connection has been re-established and that the timer
        // hasn't already gone off are just good enough to guarantee that this all works.
        // There could be a number of edge cases with regards to multiple re-connections and then parallel
        // lost connections that would fail if any unique or unusual scenarios were to be encountered. For now this
        // mechanism is just good enough for the current scenarios.
        private void DelayedShutdown()
        {
            Log.Info("Lost connection to UI. Will shut down client in 10s if no new connection is established.");
            lock (_lock)
            {
                _delayTimer = new Timer(_ =>
                {
                    Log.Info("Shutting down the service because the UI connection is lost.");
                    _requestShutdown();
                }, null, 10000, Timeout.Infinite);
            }
        }

        private EmpowerLiveApp FetchConnection()
        {
            lock (_lock)
            {
                return _connections.FirstOrDefault();
            }
        }
    }

    public class ReadyParams
    {
        [JsonPropertyName("autoLogin")]
        public bool AutoLogin;

        [JsonPropertyName("storedSettingsBlob")]
        public string StoredSettingsBlob;
    }
}
