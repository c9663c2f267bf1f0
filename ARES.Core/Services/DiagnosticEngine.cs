using System.Runtime.InteropServices;
using ARES.Core.Common;

namespace ARES.Core.Services
{
    /// <summary>
    /// Reads machine facts that the tuning rules are sized from.
    /// </summary>
    public static class DiagnosticEngine
    {
        /// <summary>
        /// The installed physical memory in bytes, or 0 when it can't be read.
        /// </summary>
        public static ulong GetTotalPhysicalMemoryBytes()
        {
            var status = new NativeMethods.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>() };
            return NativeMethods.GlobalMemoryStatusEx(ref status) ? status.ullTotalPhys : 0;
        }
    }
}
