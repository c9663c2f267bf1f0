/*
 * Runs a high-priority background thread that asks Windows for a 0.5 ms timer resolution and
 * renews that request every 2.5 s. Each granted value is stored and reported through the event.
 * Stopping cancels the thread, waits up to 1 s for it, and then releases both timer requests.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using ARES.Core.Common;

namespace ARES.Core.Services
{
    public class KernelDaemonService : IDisposable
    {
        private Thread? _daemonThread;
        private CancellationTokenSource? _cts;
        private bool _isDaemonActive = false;
        /// <summary>
        /// Held in milliseconds; 15.625 is reported until any request has been answered.
        /// </summary>
        private double _currentResolutionMs = 15.625;

        public bool IsDaemonActive => _isDaemonActive;
        public double CurrentResolutionMs => _currentResolutionMs;

        public event Action<double>? TimerResolutionChanged;

        public void StartKernelDaemon()
        {
            if (_isDaemonActive) return;

            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            _daemonThread = new Thread(GovernorLoop)
            {
                IsBackground = true,
                Priority = ThreadPriority.Highest,
                Name = "ARES_KernelGovernor"
            };

            _isDaemonActive = true;
            _daemonThread.Start(_cts.Token);
        }

        public void StopKernelDaemon()
        {
            if (!_isDaemonActive) return;

            _cts?.Cancel();
            _daemonThread?.Join(1000);
            _isDaemonActive = false;

            NativeMethods.TimeEndPeriod(1);
            // Resolutions are in 100 ns units, and dividing by 10000 gives milliseconds, so 156250
            // maps to 15.625 ms.
            NativeMethods.NtSetTimerResolution(156250, false, out uint releasedRes);
            _currentResolutionMs = releasedRes / 10000.0;
        }

        private void GovernorLoop(object? tokenObj)
        {
            var token = tokenObj is CancellationToken ct ? ct : CancellationToken.None;
            NativeMethods.TimeBeginPeriod(1);
            // A target of 5000 units is 0.5 ms.
            uint targetRes = 5000;
            if (NativeMethods.NtSetTimerResolution(targetRes, true, out uint initialRes) == 0)
            {
                _currentResolutionMs = initialRes / 10000.0;
                TimerResolutionChanged?.Invoke(_currentResolutionMs);
            }

            while (!token.IsCancellationRequested)
            {
                NativeMethods.NtSetTimerResolution(targetRes, true, out uint actualRes);
                _currentResolutionMs = actualRes / 10000.0;
                TimerResolutionChanged?.Invoke(_currentResolutionMs);

                // Waits 2.5 s between renewals but returns at once when cancellation is signalled.
                if (token.WaitHandle.WaitOne(2500)) break;
            }
        }

        public void Dispose()
        {
            StopKernelDaemon();
            _cts?.Dispose();
        }
    }
}
