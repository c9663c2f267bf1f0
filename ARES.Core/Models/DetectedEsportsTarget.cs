using System;

namespace ARES.Core.Models;

/// <summary>
/// A game or app found in the foreground, with the priority and CPU mask planned for it.
/// </summary>
public class DetectedEsportsTarget
{
    public string ProcessName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int ProcessId { get; set; }
    public bool IsRunning { get; set; }
    public string ProfileDescription { get; set; } = string.Empty;
    public IntPtr AffinityMask { get; set; }
    public string Priority { get; set; } = "Normal";
}
