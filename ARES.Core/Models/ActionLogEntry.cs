using System;

namespace ARES.Core.Models;

/// <summary>
/// Represents an individual real-time event, audit scan, or optimization action displayed on the Kernel Telemetry Console.
/// </summary>
public class ActionLogEntry
{
    /// <summary>
    /// This is local time, not UTC, so FormattedTime shows the wall clock of the machine.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;

    /// <summary>
    /// Timestamp formatted with millisecond precision.
    /// </summary>
    public string FormattedTime => Timestamp.ToString("HH:mm:ss.fff");

    /// <summary>
    /// Subsystem or module that triggered this entry (e.g., KERNEL, REGISTRY, HOOK, NETWORK, SERVICE, SAFETY, CORE).
    /// </summary>
    public string Source { get; set; } = "KERNEL";

    /// <summary>
    /// Human-readable description of the event or action performed.
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Entry status: SUCCESS, WARN, ERROR, or INFO.
    /// </summary>
    public string Status { get; set; } = "SUCCESS";

    /// <summary>
    /// Any status outside the three listed, including INFO, gets the gray color.
    /// </summary>
    public string StatusColorHex => Status switch
    {
        "SUCCESS" => "#10B981", // Neon Emerald
        "WARN" => "#F59E0B",    // Amber
        "ERROR" => "#E02424",   // Red Alert
        _ => "#8D95A5"          // Cool Gray
    };
}
