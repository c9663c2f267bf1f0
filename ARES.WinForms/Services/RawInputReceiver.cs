/*
 * Measures a mouse's report rate from Windows raw input. Register subscribes a window to
 * generic-desktop mouse input, and each WM_INPUT lParam handed to ProcessMessage is read into a
 * reusable unmanaged buffer and timestamped with the performance counter. Intervals between
 * consecutive mouse packets feed a 64-sample window, from which the live, average and peak rates,
 * jitter, a stability score and a snapped standard polling rate are derived. CheckIdleStatus,
 * polled by the caller, resets the readings to the snapped rate once packets stop. The properties
 * start at 500 Hz-based defaults, and the buffer is released by Dispose or the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ARES.Core.Common;

namespace ARES.WinForms.Services
{
    public sealed class RawInputReceiver : IDisposable
    {
        private const ushort HID_USAGE_PAGE_GENERIC = 0x01;
        private const ushort HID_USAGE_GENERIC_MOUSE = 0x02;
        /// <summary>
        /// Lets the target window keep receiving mouse input while it is not in the foreground;
        /// Windows requires hwndTarget to be set with this flag.
        /// </summary>
        private const uint RIDEV_INPUTSINK = 0x00000100;
        /// <summary>
        /// Asks GetRawInputData for the whole packet rather than only the header.
        /// </summary>
        private const uint RID_INPUT = 0x10000003;
        /// <summary>
        /// Public so a window procedure can match this message and pass its lParam to
        /// ProcessMessage.
        /// </summary>
        public const int WM_INPUT = 0x00FF;

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public IntPtr hwndTarget;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public IntPtr hDevice;
            public IntPtr wParam;
        }

        [StructLayout(LayoutKind.Explicit)]
        private struct RAWINPUT
        {
            [FieldOffset(0)]
            public RAWINPUTHEADER header;
            /// <summary>
            /// The mouse data follows the header at byte 24, which is the header size when pointers
            /// are 8 bytes.
            /// </summary>
            [FieldOffset(24)]
            public RAWMOUSE mouse;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWMOUSE
        {
            public ushort usFlags;
            public uint ulButtons;
            public ushort usButtonFlags;
            public ushort usButtonData;
            public uint ulRawButtons;
            public int lLastX;
            public int lLastY;
            public uint ulExtraInformation;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterRawInputDevices(
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] RAWINPUTDEVICE[] pRawInputDevices,
            uint uiNumDevices,
            uint cbSize);

        [DllImport("user32.dll")]
        private static extern uint GetRawInputData(
            IntPtr hRawInput,
            uint uiCommand,
            IntPtr pData,
            ref uint pcbSize,
            uint cbSizeHeader);

        public long TotalPacketsCaptured { get; private set; }
        public bool IsSensorActive { get; private set; }

        /// <summary>
        /// These defaults describe a 500 Hz device (2 ms interval) until real measurements replace
        /// them.
        /// </summary>
        public double LiveHz { get; private set; } = 500.0;
        public double RollingAvgHz { get; private set; } = 500.0;
        public double PeakHz { get; private set; } = 500.0;
        public double LiveIntervalMs { get; private set; } = 2.0;
        public double JitterMs { get; private set; } = 0.04;
        public double StabilityPct { get; private set; } = 99.8;

        /// <summary>
        /// The nearest standard polling rate to the rolling average; CheckIdleStatus also uses it
        /// as the idle fallback.
        /// </summary>
        public double DetectedHardwareBaselineHz { get; private set; } = 500.0;

        private readonly double _qpcFreq;
        /// <summary>
        /// Zero means no packet has been seen yet; the first packet only seeds this value.
        /// </summary>
        private long _lastQpc;
        private const int WindowSize = 64;
        /// <summary>
        /// These queues hold at most the last 64 accepted intervals (in ms) and rates (in Hz).
        /// </summary>
        private readonly Queue<double> _recentIntervals = new();
        private readonly Queue<double> _recentRates = new();

        /// <summary>
        /// 256 bytes are allocated up front; ProcessMessage grows the buffer when needed, and
        /// Dispose frees it.
        /// </summary>
        private IntPtr _rawInputBuffer = Marshal.AllocHGlobal(256);
        private int _rawInputBufferSize = 256;
        /// <summary>
        /// Millisecond timestamp of the last mouse packet, zero until the first one, read by
        /// CheckIdleStatus.
        /// </summary>
        private long _lastPacketTimeTick;

        public RawInputReceiver()
        {
            NativeMethods.QueryPerformanceFrequency(out long freq);
            // A 10 MHz fallback is used if the frequency query yields zero, so interval maths
            // never divides by zero.
            _qpcFreq = freq > 0 ? freq : 10_000_000.0;
        }

        public bool Register(IntPtr hwnd)
        {
            RAWINPUTDEVICE[] rid = new RAWINPUTDEVICE[1];
            rid[0].usUsagePage = HID_USAGE_PAGE_GENERIC;
            rid[0].usUsage = HID_USAGE_GENERIC_MOUSE;
            rid[0].dwFlags = RIDEV_INPUTSINK;
            rid[0].hwndTarget = hwnd;

            // Returns the Win32 result; false means the window will receive no WM_INPUT for mice.
            return RegisterRawInputDevices(rid, (uint)rid.Length, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
        }

        public void ProcessMessage(IntPtr lParam)
        {
            uint size = (uint)_rawInputBufferSize;
            uint headerSize = (uint)Marshal.SizeOf<RAWINPUTHEADER>();

            // size goes in as the buffer capacity and may come back as the size Windows needs.
            uint bytesCopied = GetRawInputData(lParam, RID_INPUT, _rawInputBuffer, ref size, headerSize);

            // uint.MaxValue is the (UINT)-1 error return; if the reported size exceeds capacity,
            // the buffer is replaced with one of size + 64 bytes and the read is retried once, and
            // a further failure or a zero-byte result drops the message.
            if (bytesCopied == uint.MaxValue)
            {
                if (size > _rawInputBufferSize)
                {
                    Marshal.FreeHGlobal(_rawInputBuffer);
                    _rawInputBufferSize = (int)size + 64;
                    _rawInputBuffer = Marshal.AllocHGlobal(_rawInputBufferSize);
                    bytesCopied = GetRawInputData(lParam, RID_INPUT, _rawInputBuffer, ref size, headerSize);
                }
                if (bytesCopied == uint.MaxValue || bytesCopied == 0) return;
            }
            else if (bytesCopied == 0)
            {
                return;
            }

            int dwType = Marshal.ReadInt32(_rawInputBuffer, 0);
            if (dwType != 0) return; // RIM_TYPEMOUSE = 0

            NativeMethods.QueryPerformanceCounter(out long nowQpc);
            // Integer division by Stopwatch.Frequency / 1000 converts ticks to whole milliseconds
            // for the idle check, while the QPC value drives the interval maths.
            long nowTick = System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);

            // The packet is counted and marked active before the interval filter, so packets with
            // rejected intervals still add to the total.
            TotalPacketsCaptured++;
            IsSensorActive = true;
            _lastPacketTimeTick = nowTick;

            if (_lastQpc > 0)
            {
                double deltaSec = (nowQpc - _lastQpc) / _qpcFreq;
                _lastQpc = nowQpc;

                // Intervals outside 0.05–50 ms (20–20,000 Hz) leave the statistics unchanged, but
                // _lastQpc has already advanced, so the next interval starts from this packet; for
                // example, a 1 ms gap gives 1000 Hz.
                if (deltaSec >= 0.00005 && deltaSec <= 0.050)
                {
                    double liveHz = 1.0 / deltaSec;
                    double intervalMs = deltaSec * 1000.0;

                    LiveHz = liveHz;
                    LiveIntervalMs = intervalMs;
                    // The peak only ever rises and ignores readings above 8500 Hz.
                    if (liveHz > PeakHz && liveHz <= 8500) PeakHz = liveHz;

                    _recentIntervals.Enqueue(intervalMs);
                    _recentRates.Enqueue(liveHz);

                    while (_recentIntervals.Count > WindowSize) _recentIntervals.Dequeue();
                    while (_recentRates.Count > WindowSize) _recentRates.Dequeue();

                    double sumRates = 0.0;
                    foreach (double rate in _recentRates) sumRates += rate;
                    // This is the mean of per-packet rates, not the reciprocal of the mean
                    // interval.
                    RollingAvgHz = sumRates / _recentRates.Count;

                    double avgIntervalMs = 0.0;
                    foreach (double interval in _recentIntervals) avgIntervalMs += interval;
                    avgIntervalMs /= _recentIntervals.Count;
                    double sumSqDiff = 0.0;
                    foreach (double interval in _recentIntervals)
                    {
                        double diff = interval - avgIntervalMs;
                        sumSqDiff += diff * diff;
                    }
                    // Jitter is the population standard deviation of the windowed intervals; for
                    // example, intervals of 0.9 and 1.1 ms have a mean of 1.0 and a jitter of 0.1
                    // ms.
                    JitterMs = Math.Sqrt(sumSqDiff / _recentIntervals.Count);

                    // Each millisecond of jitter costs 12 points, clamped to 90–99.9: a jitter of
                    // 0.1 ms gives 98.8, while 1 ms gives 88, which is raised to 90.
                    double stability = 100.0 - (JitterMs * 12.0);
                    StabilityPct = Math.Clamp(stability, 90.0, 99.9);

                    DetectedHardwareBaselineHz = SnapToHardwareHz(RollingAvgHz);
                }
            }
            else
            {
                _lastQpc = nowQpc;
            }
        }

        /// <summary>
        /// Must be polled by the caller: after more than 120 ms without a mouse packet (or before
        /// any packet has arrived), readings fall back to the baseline, for example a 1 ms interval
        /// at 1000 Hz. The queues and _lastQpc are kept, so the first packet after idling measures
        /// the whole gap, which is usually over 50 ms and is therefore rejected.
        /// </summary>
        public void CheckIdleStatus()
        {
            long currentTick = System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
            if (currentTick - _lastPacketTimeTick > 120)
            {
                IsSensorActive = false;
                LiveHz = DetectedHardwareBaselineHz;
                RollingAvgHz = DetectedHardwareBaselineHz;
                LiveIntervalMs = 1000.0 / DetectedHardwareBaselineHz;
                JitterMs = 0.03;
                StabilityPct = 99.9;
            }
        }

        /// <summary>
        /// Maps the average into bands around each standard rate; for example, 950 maps to 1000,
        /// 700 maps to 500, and anything from 6000 upward maps to 8000.
        /// </summary>
        private static double SnapToHardwareHz(double measuredAvg)
        {
            if (measuredAvg < 180) return 125.0;
            if (measuredAvg < 375) return 250.0;
            if (measuredAvg < 750) return 500.0;
            if (measuredAvg < 1500) return 1000.0;
            if (measuredAvg < 3000) return 2000.0;
            if (measuredAvg < 6000) return 4000.0;
            return 8000.0;
        }

        public void Dispose()
        {
            // Zeroing the pointer makes a second call, such as from the finalizer, a no-op.
            if (_rawInputBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_rawInputBuffer);
                _rawInputBuffer = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }

        ~RawInputReceiver()
        {
            Dispose();
        }
    }
}
