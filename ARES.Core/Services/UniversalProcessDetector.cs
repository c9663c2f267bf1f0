/*
 * Picks a process to tune and raises it to High priority with a CPU affinity mask.
 * ScanActiveTarget takes the foreground window's process and labels it from a fixed table of game
 * process names, or generically if absent. ApplyTargetOptimization sets priority and affinity on
 * that target or a raw PID, with the mask from CalculatePerformanceCoreMask, which reads the
 * logical processor count plus CPU vendor and name from the registry. GetActiveHookedTarget
 * reports the current priority and affinity for display, with FormatAffinityMask rendering masks
 * as text. The only shared state is the static, read-only name table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using ARES.Core.Models;
using Microsoft.Win32;

namespace ARES.Core.Services;

/// <summary>
/// Snapshot of the process currently tracked, with its priority and affinity.
/// </summary>
public class HookedTargetInfo
{
    public string ProcessName { get; set; } = "None";
    public int ProcessId { get; set; }
    public string PriorityClass { get; set; } = "Stopped";
    public string AffinityMask { get; set; } = "None";
    public bool IsHooked { get; set; }
}

public class UniversalProcessDetector
{
    /// <summary>
    /// Keys are Process.ProcessName values without ".exe", compared case-insensitively; a process
    /// not listed here is still tuned, only with a generic label.
    /// </summary>
    private static readonly Dictionary<string, string> KnownEsportsTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        { "HD-Player", "DirectFlip Virtual Android Container (Free Fire / BlueStacks)" },
        { "cs2", "Counter-Strike 2 (Source 2 Engine)" },
        { "VALORANT-Win64-Shipping", "Valorant (Riot Games DirectFlip)" },
        { "VALORANT", "Valorant Client" },
        { "r5apex", "Apex Legends (Titan Engine)" },
        { "FortniteClient-Win64-Shipping", "Fortnite (Unreal Engine 5)" },
        { "Overwatch", "Overwatch 2 (Custom Engine)" },
        { "RainbowSix", "Rainbow Six Siege (AnvilNext)" },
        { "RainbowSix_Vulkan", "Rainbow Six Siege (Vulkan Bare-Metal)" },
        { "TslGame", "PUBG: BATTLEGROUNDS" },
        { "League of Legends", "League of Legends" },
        { "Dota2", "Dota 2 (Source 2 Engine)" }
    };

    /// <summary>
    /// Returns a default, not-running target when there is no foreground window, its PID is 0 or it
    /// belongs to this process; failures such as the process exiting are swallowed and also leave
    /// the default.
    /// </summary>
    public DetectedEsportsTarget ScanActiveTarget()
    {
        DetectedEsportsTarget target = new DetectedEsportsTarget();

        IntPtr hwnd = Common.NativeMethods.GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return target;

        Common.NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
        // Excluding this process keeps the tool from raising its own priority.
        if (pid == 0 || pid == (uint)Environment.ProcessId) return target;

        try
        {
            using (Process activeProcess = Process.GetProcessById((int)pid))
            {
                string processName = activeProcess.ProcessName;

                if (KnownEsportsTitles.TryGetValue(processName, out string? friendlyName))
                {
                    target.ProcessName = processName;
                    target.DisplayName = friendlyName;
                    target.ProcessId = (int)pid;
                    target.IsRunning = true;
                    target.ProfileDescription = friendlyName;

                    target.AffinityMask = CalculatePerformanceCoreMask();
                    target.Priority = "High";
                    return target;
                }

                // Titles over the 256-character buffer are cut; the label becomes the process name
                // with the window title in parentheses.
                StringBuilder sb = new StringBuilder(256);
                Common.NativeMethods.GetWindowText(hwnd, sb, 256);

                target.ProcessName = processName;
                target.DisplayName = $"{processName} ({sb})";
                target.ProcessId = (int)pid;
                target.IsRunning = true;
                target.ProfileDescription = "Active Universal Foreground Application";
                target.AffinityMask = CalculatePerformanceCoreMask();
                target.Priority = "High";
            }
        }
        catch { }

        return target;
    }

    /// <summary>
    /// Rejects targets not marked running or with a non-positive PID, returning false with empty
    /// details, before delegating to the PID overload.
    /// </summary>
    public bool ApplyTargetOptimization(DetectedEsportsTarget target, out string details)
    {
        if (!target.IsRunning || target.ProcessId <= 0)
        {
            details = string.Empty;
            return false;
        }

        return ApplyTargetOptimization(target.ProcessId, out details);
    }

    /// <summary>
    /// Priority and affinity are tried independently so one denial does not block the other. The
    /// result is true whenever the process could be opened, even if nothing changed; false comes
    /// only from a non-positive PID or an exception outside the inner blocks, such as the PID no
    /// longer existing.
    /// </summary>
    public bool ApplyTargetOptimization(int processId, out string details)
    {
        details = string.Empty;
        if (processId <= 0) return false;

        try
        {
            using (Process proc = Process.GetProcessById(processId))
            {
                string processName = proc.ProcessName;

                // Safe-wrapped PriorityClass assignment (isolates Anti-Cheat Error 5)
                bool priorityApplied = false;
                try
                {
                    // Reading PriorityClass can throw too; that lands in the same handlers,
                    // leaving priorityApplied false.
                    if (proc.PriorityClass != ProcessPriorityClass.High)
                    {
                        proc.PriorityClass = ProcessPriorityClass.High;
                    }
                    priorityApplied = true;
                }
                catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 5)
                {
                    details = $"Target {processName} (PID {processId}) elevated priority protected by Ring-0 Kernel Anti-Cheat.";
                }
                catch { }

                // Safe-wrapped ProcessorAffinity assignment
                bool affinityApplied = false;
                IntPtr mask = CalculatePerformanceCoreMask();
                try
                {
                    // Affinity is left alone on machines with two or fewer logical processors and
                    // when the mask is zero.
                    if (mask != IntPtr.Zero && Environment.ProcessorCount > 2)
                    {
                        proc.ProcessorAffinity = mask;
                        affinityApplied = true;
                    }
                }
                catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 5)
                {
                    details = $"Target {processName} (PID {processId}) affinity protected by Ring-0 Kernel Anti-Cheat.";
                }
                catch { }

                // A success summary replaces any denial text, e.g. "Priority: High, Affinity: 12
                // P-Cores (0xFFF) Locked" for a 0xFFF mask.
                if (priorityApplied || affinityApplied)
                {
                    details = $"Governor Locked: {processName} (PID {processId}) -> Priority: {(priorityApplied ? "High" : "Unchanged")}, Affinity: {(affinityApplied ? FormatAffinityMask(mask) : "Unchanged")}";
                    return true;
                }

                // Keeps a recorded denial message; only when nothing was recorded does the generic
                // monitoring text appear.
                if (string.IsNullOrEmpty(details))
                {
                    details = $"Governor Active: Monitored target {processName} (PID {processId})";
                }
                return true; // Return true because we established an active tracking vector
            }
        }
        catch (Exception ex)
        {
            details = $"Could not adjust process priority/affinity for PID {processId}: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Builds the mask from the logical processor count: 64 or more sets all 64 bits, and 4 or
    /// fewer selects every processor, e.g. 4 gives (1 &lt;&lt; 4) - 1 = 0xF.
    /// </summary>
    public IntPtr CalculatePerformanceCoreMask()
    {
        int coreCount = Environment.ProcessorCount;

        if (coreCount >= 64) return new IntPtr(unchecked((long)0xFFFFFFFFFFFFFFFF));

        if (coreCount <= 4) return new IntPtr((1L << coreCount) - 1);

        bool isAmd = false;
        bool isIntel = false;
        string cpuName = string.Empty;

        try
        {
            // Only processor 0's descriptor is read; if it is absent or unreadable both flags stay
            // false and the generic rules below decide.
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
            {
                string? vendor = key?.GetValue("VendorIdentifier")?.ToString();
                cpuName = key?.GetValue("ProcessorNameString")?.ToString() ?? string.Empty;

                // AMD is tested first, so Intel is considered only when nothing matched AMD.
                if ((vendor != null && vendor.Contains("AuthenticAMD", StringComparison.OrdinalIgnoreCase)) ||
                    cpuName.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
                    cpuName.Contains("Ryzen", StringComparison.OrdinalIgnoreCase))
                {
                    isAmd = true;
                }
                else if ((vendor != null && vendor.Contains("GenuineIntel", StringComparison.OrdinalIgnoreCase)) ||
                         cpuName.Contains("Intel", StringComparison.OrdinalIgnoreCase))
                {
                    isIntel = true;
                }
            }
        }
        catch { }

        // 🔥 AMD RYZEN HIGH-THREAD PRECISION MAP
        // 24 threads: isolate threads 0-11; larger parts: threads 0-15
        if (isAmd && coreCount >= 24)
        {
            return coreCount == 24 ? new IntPtr(0xFFF) : new IntPtr(0xFFFF);
        }

        // 🔥 INTEL 12th/13th/14th GEN & CORE ULTRA HYBRID MAP
        if (isIntel && (cpuName.Contains("12th Gen", StringComparison.OrdinalIgnoreCase) ||
                        cpuName.Contains("13th Gen", StringComparison.OrdinalIgnoreCase) ||
                        cpuName.Contains("14th Gen", StringComparison.OrdinalIgnoreCase) ||
                        cpuName.Contains("Core Ultra", StringComparison.OrdinalIgnoreCase) ||
                        coreCount == 14 || coreCount == 16 || coreCount == 20 || coreCount == 24 || coreCount == 28 || coreCount == 32))
        {
            // Up to 20 threads: threads 0-11; above: threads 0-15
            return coreCount <= 20 ? new IntPtr(0xFFF) : new IntPtr(0xFFFF);
        }

        // Reached by AMD below 24 threads, unmatched Intel and unknown vendors; 0x555 selects even
        // threads 0, 2 through 10 (6 of 12), and 0x5555 selects the 8 even threads of 16.
        if (coreCount == 12) return new IntPtr(0x555);
        if (coreCount == 16) return new IntPtr(0x5555);

        // Any other count keeps every processor, e.g. 8 gives 0xFF.
        return new IntPtr((1L << coreCount) - 1);
    }

    /// <summary>
    /// Checks a fixed name list in order, regardless of focus; falls back to the foreground
    /// process, then to a not-hooked placeholder.
    /// </summary>
    public HookedTargetInfo GetActiveHookedTarget()
    {
        // 1. Check for active MMCSS Normal-class targets (MSI App Player HD-Player.exe)
        string[] mmcssTargets = { "HD-Player", "BlueStacks", "VALORANT-Win64-Shipping", "VALORANT", "cs2", "r5apex", "FortniteClient-Win64-Shipping" };

        foreach (string name in mmcssTargets)
        {
            try
            {
                // Only the first match is reported; its fields are read into the result before the
                // finally block disposes every returned Process.
                Process[] procs = Process.GetProcessesByName(name);
                try
                {
                    if (procs.Length > 0)
                    {
                        Process p = procs[0];
                        string priority = "Normal";
                        string affinity = "All Cores";

                        // Reading these can fail for protected processes, leaving the "Normal" and
                        // "All Cores" defaults in the result.
                        try { priority = p.PriorityClass.ToString(); } catch { }
                        try { affinity = FormatAffinityMask(p.ProcessorAffinity); } catch { }

                        return new HookedTargetInfo
                        {
                            ProcessName = p.ProcessName + ".exe",
                            ProcessId = p.Id,
                            PriorityClass = priority + " (MMCSS)",
                            AffinityMask = affinity,
                            IsHooked = true
                        };
                    }
                }
                finally
                {
                    foreach (Process p in procs) p.Dispose();
                }
            }
            catch { }
        }

        // 2. Check for foreground high-fidelity game
        DetectedEsportsTarget foreground = ScanActiveTarget();
        // ScanActiveTarget already drops this process; the PID check repeats it.
        if (foreground.IsRunning && foreground.ProcessId > 0 && foreground.ProcessId != Environment.ProcessId)
        {
            string priority = "Normal";
            string affinity = "All Cores";
            // One try covers both reads, so if reading priority fails, affinity keeps its default
            // as well.
            try
            {
                using (var p = Process.GetProcessById(foreground.ProcessId))
                {
                    priority = p.PriorityClass.ToString();
                    affinity = FormatAffinityMask(p.ProcessorAffinity);
                }
            }
            catch { }

            return new HookedTargetInfo
            {
                ProcessName = foreground.ProcessName + ".exe",
                ProcessId = foreground.ProcessId,
                PriorityClass = priority + " (MMCSS Games)",
                AffinityMask = affinity,
                IsHooked = true
            };
        }

        // The placeholder carries PID 0 and IsHooked false, although ProcessName still holds a
        // name.
        return new HookedTargetInfo
        {
            ProcessName = "HD-Player.exe",
            ProcessId = 0,
            PriorityClass = "Stopped",
            AffinityMask = "All Cores Available",
            IsHooked = false
        };
    }

    /// <summary>
    /// Zero reads as offline; a mask equal to all processors or all 64 bits reads as all cores;
    /// otherwise set bits are counted, e.g. 0x555 gives "6 P-Cores (0x555) Locked" whichever bits
    /// those are.
    /// </summary>
    public static string FormatAffinityMask(IntPtr affinity)
    {
        long mask = affinity.ToInt64();
        if (mask == 0) return "Offline / None";

        int count = Environment.ProcessorCount;
        // Mirrors the mask arithmetic above, e.g. 12 processors gives 0xFFF as the full mask.
        long fullMask = (count >= 64) ? unchecked((long)0xFFFFFFFFFFFFFFFF) : (1L << count) - 1;

        if (mask == fullMask || mask == unchecked((long)0xFFFFFFFFFFFFFFFF)) return $"All Cores (0x{mask:X})";

        int activeCores = 0;
        // All 64 bit positions are checked, not just the processor count, so stray high bits are
        // counted too.
        for (int i = 0; i < 64; i++)
        {
            if ((mask & (1L << i)) != 0) activeCores++;
        }

        return $"{activeCores} P-Cores (0x{mask:X}) Locked";
    }
}
