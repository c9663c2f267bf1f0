/*
 * Holds license data for a machine; defaults mark it active, never expiring and IsValid true, so
 * those fields claim validity until something overwrites them.
 */
using System;

namespace ARES.Core.Models;

public class LicenseCertificate
{
    public string MachineHwid { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public string LicenseTier { get; set; } = "PRO COMMERCIAL"; 
    public string LicenseStatus { get; set; } = "ACTIVE";
    public DateTime ActivationDate { get; set; } = DateTime.UtcNow;
    public DateTime ExpirationDate { get; set; } = DateTime.MaxValue;
    public string IssuedTo { get; set; } = "COMPETITIVE OPERATOR";
    public string CryptographicSignature { get; set; } = string.Empty;
    public bool IsValid { get; set; } = true;
}
