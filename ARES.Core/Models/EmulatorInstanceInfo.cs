/*
 * Describes one detected emulator instance and the paths to its data directory, engine file and
 * config file; the defaults point at one fixed instance under ProgramData.
 */
namespace ARES.Core.Models;

public class EmulatorInstanceInfo
{
    public string InstanceKey { get; set; } = "Pie64_5";
    public string DisplayName { get; set; } = "MSI App Player 5 - Pie64_5 (Auto-Detect Default)";
    public string Flavor { get; set; } = "BlueStacks_msi5";
    public string UserDataDir { get; set; } = @"C:\ProgramData\BlueStacks_msi5";
    public string BstkFilePath { get; set; } = @"C:\ProgramData\BlueStacks_msi5\Engine\Pie64_5\Pie64_5.bstk";
    public string ConfFilePath { get; set; } = @"C:\ProgramData\BlueStacks_msi5\bluestacks.conf";
    public string ExecutablePath { get; set; } = string.Empty;
    /// <summary>
    /// IsDetected starts true, so a freshly created object claims detection until something sets it
    /// otherwise.
    /// </summary>
    public bool IsDetected { get; set; } = true;
    public bool IsRunning { get; set; }
    public int ProcessId { get; set; }

    /// <summary>
    /// Returns DisplayName so list controls bound to these objects show the friendly name.
    /// </summary>
    public override string ToString() => DisplayName;
}
