/*
 * Records a service's prior existence and startup type, defaulting to Manual.
 */
namespace ARES.Core.Models;

public class ServiceEntrySnapshot
{
    public string ServiceName { get; set; } = string.Empty;
    public bool Existed { get; set; }
    public string StartupType { get; set; } = "Manual";
}
