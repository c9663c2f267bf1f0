/*
 * Holds one audited setting, pairing its live value with a target value; the four computed
 * properties turn IsOptimal into a badge label and three color hex codes for display.
 */
namespace ARES.Core.Models;

public class AuditParameter
{
    public string Id { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string TechnicalPath { get; set; } = string.Empty;
    public string LiveValue { get; set; } = string.Empty;
    public string GoldenTarget { get; set; } = string.Empty;
    public bool IsOptimal { get; set; }
    public string ImpactDescription { get; set; } = string.Empty;

    /// <summary>
    /// All four badge properties depend only on IsOptimal, so setting that one flag switches label,
    /// text color, background and border together.
    /// </summary>
    public string StatusBadgeText => IsOptimal ? "OPTIMAL" : "SUB-OPTIMAL";
    public string StatusColorHex => IsOptimal ? "#10B981" : "#F59E0B";
    public string StatusBackgroundHex => IsOptimal ? "#062E1C" : "#2E1E05";
    public string StatusBorderHex => IsOptimal ? "#059669" : "#D97706";
}
