/*
 * Runs the timer daemon, telemetry, benchmark, affinity formatting, VM sizing and event log
 * services in process, calling them the way the main window does. Several tests measure the host
 * itself, such as kernel jitter, benchmark spread and memory size. Their ranges are set for the
 * test machine, so a busy scheduler can push a result outside them. Each test instance calls
 * Support.Init in its constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ARES.Core.Models;
using ARES.Core.Services;
using Xunit;

namespace ARES.Tests
{
    /// <summary>
    /// The Mission Control, PC OS Pipeline, Benchmark and Governor jobs and the event console,
    /// through the services as MainForm calls them, with the Windows stand-in.
    /// </summary>
    public class ServiceTests
    {
        public ServiceTests() => Support.Init();

        [Fact]
        public void TimerDaemon_LocksHalfMillisecondAndReleasesOnStop()
        {
            using var daemon = new KernelDaemonService();
            var reported = new List<double>();
            using var changed = new ManualResetEventSlim();
            // The event can fire on another thread, so the list is locked and the reset event
            // wakes the waiting test.
            daemon.TimerResolutionChanged += ms => { lock (reported) reported.Add(ms); changed.Set(); };

            daemon.StartKernelDaemon();
            // A second start while the daemon is already active must not change the outcome: every
            // reported value is still 0.5 ms.
            daemon.StartKernelDaemon();
            Assert.True(changed.Wait(5000));
            Assert.True(daemon.IsDaemonActive);
            Assert.Equal(0.5, daemon.CurrentResolutionMs);
            lock (reported) Assert.All(reported, ms => Assert.Equal(0.5, ms));

            daemon.StopKernelDaemon();
            Assert.False(daemon.IsDaemonActive);
            // Stopping returns the resolution to 15.625 ms, the 64 Hz default Windows tick.
            Assert.Equal(15.625, daemon.CurrentResolutionMs);
        }

        [Fact]
        public void PurgeStandbyMemory_ReachesTheNativeCallAndReportsItsStatus()
        {
            bool ok = new LiveTelemetryService().PurgeStandbyMemoryNative(out string message);
            Assert.StartsWith("Standby Memory Cache Purged (Native NTDLL 0x50 Status ", message);
            // The result flag is true exactly when the message ends in status 0, so the return
            // value and the reported status agree.
            Assert.Equal(ok, message.EndsWith("Status 0)"));
        }

        [Fact]
        public void KernelJitter_IsTheMeasuredMillisecondFigure()
        {
            // A 500-step loop runs within a few microseconds of its 2.4 us baseline here.
            var telemetry = new LiveTelemetryService();
            // The lowest of five measurements is taken, so one preempted run cannot fail the range
            // check.
            double jitter = Enumerable.Range(0, 5).Min(i => telemetry.MeasureRealKernelJitter());
            Assert.InRange(jitter, 0.0, 0.010);
        }

        [Fact]
        public async System.Threading.Tasks.Task Benchmark_ReportsProgressAndBuildsScorecard()
        {
            var telemetry = new LiveTelemetryService();
            var steps = new List<int>();
            var report = await telemetry.RunMicroBenchmarkAsync(new SyncProgress(steps));
            // Progress arrives in steps of 7 up to 70, then 85 and 100, twelve reports in all.
            // SyncProgress records each one at once, unlike Progress<T>, which posts to a captured
            // context.
            Assert.Equal(new[] { 7, 14, 21, 28, 35, 42, 49, 56, 63, 70, 85, 100 }, steps);
            // The spread of 1,000 short QPC-timed loops, in ms: well under 0.020 ms here. A run that
            // the scheduler preempted is measured again, up to five runs in all.
            for (int run = 1; run < 5 && report.TunedJitterMs > 0.020; run++) report = await telemetry.RunMicroBenchmarkAsync();
            Assert.InRange(report.TunedJitterMs, 0.0, 0.020);
            // The reduction is measured against a 0.448 ms baseline. For example, a tuned jitter
            // of 0.010 ms gives (0.448 - 0.010) / 0.448 * 100 = 97.77, rounded to 97.8.
            Assert.Equal(Math.Round((0.448 - report.TunedJitterMs) / 0.448 * 100.0, 1), report.LatencyReductionPercent);

            var hw = telemetry.GetHardwareInfo();
            string card = report.GenerateDiscordScorecard(hw.Cpu, hw.Gpu, hw.Hz);
            Assert.Contains($"Rig: {hw.Cpu} | {hw.Gpu} | {hw.Hz}Hz", card);
            Assert.Contains($"Scheduling Jitter:  0.448 ms        {report.TunedJitterMs:F3} ms            -{report.LatencyReductionPercent:F1}%", card);
            Assert.Contains("+123% Overall Boost", card);
        }

        /// <summary>
        /// Adds each value under a lock directly in Report, so every step is already in the list
        /// when the awaited run returns.
        /// </summary>
        private sealed class SyncProgress : IProgress<int>
        {
            private readonly List<int> _steps;
            public SyncProgress(List<int> steps) => _steps = steps;
            public void Report(int value) { lock (_steps) _steps.Add(value); }
        }

        [Fact]
        public void AffinityMask_FormatsOfflineAllCoresAndCountedBits()
        {
            Assert.Equal("Offline / None", UniversalProcessDetector.FormatAffinityMask(IntPtr.Zero));
            // One bit per logical processor; with 8 processors this is 0xFF.
            long full = (1L << Environment.ProcessorCount) - 1;
            Assert.Equal($"All Cores (0x{full:X})", UniversalProcessDetector.FormatAffinityMask(new IntPtr(full)));
            // -1 as an IntPtr sets all 64 bits and is still formatted as all cores.
            Assert.Equal("All Cores (0xFFFFFFFFFFFFFFFF)", UniversalProcessDetector.FormatAffinityMask(new IntPtr(-1)));
            // 0x555 sets bits 0, 2, 4, 6, 8 and 10, six in all, so it is labelled as six locked
            // cores.
            Assert.Equal("6 P-Cores (0x555) Locked", UniversalProcessDetector.FormatAffinityMask(new IntPtr(0x555)));
            if (Environment.ProcessorCount <= 4)
                Assert.Equal(new IntPtr(full), new UniversalProcessDetector().CalculatePerformanceCoreMask());
        }

        [Fact]
        public void VmSizing_FollowsRealMemoryCoresAndScreen()
        {
            ulong total = DiagnosticEngine.GetTotalPhysicalMemoryBytes();
            // The first line of /proc/meminfo is MemTotal in kB. Both values are compared in whole
            // MB.
            ulong meminfoKb = ulong.Parse(File.ReadAllLines("/proc/meminfo")[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
            Assert.Equal(meminfoKb / 1024, total / (1024 * 1024));
            double gb = total / (1024.0 * 1024 * 1024);
            // The RAM tiers are: up to 5 GB gives 2560 MB, up to 10 GB gives 5120, up to 14 GB
            // gives 6144, and above that 8192. For example, a host reporting 7.7 GB gets 5120.
            Assert.Equal(gb <= 5 ? 2560 : gb <= 10 ? 5120 : gb <= 14 ? 6144 : 8192, InputVaultService.GetDynamicVmRamMb());
            Assert.Equal(Environment.ProcessorCount <= 4 ? 2 : 4, InputVaultService.GetDynamicVmCpuCores());
            // The test display is 1600x1000, past the 720p thresholds.
            Assert.Equal((1920, 1080), InputVaultService.GetDynamicFramebufferResolution());
        }

        [Fact]
        public void EventLog_KeepsLast500_EmitsEachEntry_AndRotatesFileAt5MB()
        {
            var log = ActionLogService.Instance;
            string dir = Path.Combine(Support.DataHome, "ARES", "logs");
            string current = Path.Combine(dir, "ares_diagnostics.log");
            var emitted = new List<ActionLogEntry>();
            Action<ActionLogEntry> handler = e => emitted.Add(e);
            log.LogEmitted += handler;
            try
            {
                log.Clear();
                // The 505 entries alternate between SUCCESS and WARN, so the in-memory list keeps
                // entries 5 to 504 and every odd entry is WARN.
                for (int i = 0; i < 505; i++) log.Log("KERNEL", "entry " + i, i % 2 == 0 ? "SUCCESS" : "WARN");
                var recent = log.RecentLogs.ToList();
                Assert.Equal(500, recent.Count);
                Assert.Equal("entry 5", recent[0].Message);
                Assert.Equal("entry 504", recent[499].Message);
                Assert.Equal(505, emitted.Count);
                // Entry 1 is a WARN entry, and it carries the amber colour.
                Assert.Equal("#F59E0B", emitted[1].StatusColorHex);
                string[] lines = File.ReadAllLines(current);
                // The last line is entry 504, so the line before it is entry 503, with its source
                // and status padded inside brackets.
                Assert.EndsWith("] [KERNEL    ] [WARN   ] entry 503", lines[lines.Length - 2]);

                // Writing just over 5 MB to the current file makes the next Log call move it to
                // old1 and start a new file holding only that entry.
                File.WriteAllText(current, new string('x', 5 * 1024 * 1024 + 1));
                log.Log("CORE", "after rotation", "INFO");
                Assert.True(File.Exists(Path.Combine(dir, "ares_diagnostics.old1.log")));
                Assert.Single(File.ReadAllLines(current));

                log.Clear();
                Assert.Empty(log.RecentLogs);
            }
            finally
            {
                // The service is a shared instance, so the handler is removed in finally to keep
                // it from collecting entries logged by other tests.
                log.LogEmitted -= handler;
            }
        }
    }
}
