using System;
using System.Threading;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class TimingMonitor : IDisposable
    {
        private readonly int _sleepTimeMillis;
        private readonly int _maxRunTime;
        private readonly ITimeProvider _timeProvider;

        private Thread _monitoringThread;
        private volatile bool _stopRequested;
        private volatile bool _sleepDetected;
        private bool _disposed; // To detect redundant calls

        public TimingMonitor(int sleepTimeMillis = 1000, int bufferTimeMillis = 500, ITimeProvider timeProvider = null)
        {
            _sleepTimeMillis = sleepTimeMillis;
            _maxRunTime = _sleepTimeMillis + bufferTimeMillis;
            _timeProvider = timeProvider ?? new SystemTimeProvider();
        }

        public bool SleepDetected()
        {
            if (_monitoringThread == null)
            {
                throw new ThreadStateException("Monitoring thread not started.");
            }

            return _sleepDetected;
        }

        public void Start()
        {
            if (_monitoringThread != null)
            {
                throw new InvalidOperationException("Monitor is already started.");
            }

            _stopRequested = false;
            _sleepDetected = false;

            _monitoringThread = new System.Threading.Thread(() =>
            {
                try
                {
                    var lastTime = _timeProvider.UtcNow;
                    while (!_stopRequested)
                    {
                        Thread.Sleep(_sleepTimeMillis);

                        // Check immediately if stop is requested to avoid query
                        if (_stopRequested)
                        {
                            break;
                        }

                        var currentTime = _timeProvider.UtcNow;
                        var elapsed = (currentTime - lastTime).TotalMilliseconds;
                        if (elapsed > _maxRunTime)
                        {
                            // Detected sleep/hibernation
                            _sleepDetected = true;
                            break;
                        }

                        lastTime = currentTime;
                    }
                }
                catch (ThreadInterruptedException)
                {
                    Log.Debug("Monitoring thread interrupted.");
                }
                catch (Exception ex)
                {
                    Log.Error("Unexpected error while monitoring: " + ex.Message);
                }
            })
            {
                IsBackground = true, // Set background to allow exit without waiting if needed
                Name = "TimingMonitorThread"
            };

            _monitoringThread.Start();
        }

        public void Stop()
        {
            if (_monitoringThread == null || !_monitoringThread.IsAlive)
            {
                _monitoringThread = null;
                return;
            }

            _stopRequested = true;

            if (!_monitoringThread.Join(_sleepTimeMillis * 2))
            {
                Log.Warn("Thread join timeout reached. Interrupting thread...");
                _monitoringThread.Interrupt();
            }

            _monitoringThread.Join(); // Ensure thread has ended

            _monitoringThread = null;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            Stop();
            _disposed = true;
        }
    }

    public interface ITimeProvider
    {
        DateTime UtcNow { get; }
    }
}
