/*
 * Holds the results of one DLC check as an immutable record of found items, issues and text
 * outputs.
 */
namespace Belvonia.Tools.Core.Dlc;

/// <summary>
/// Record equality compares these arrays by reference, so two reports whose arrays hold equal
/// contents but are separate instances are unequal.
/// </summary>
public sealed record DlcReport(
    DlcPack[] Packs,
    DlcFile[] Files,
    DlcCar[] Cars,
    DlcIssue[] Issues,
    /// <summary>
    /// DLC name
    /// </summary>
    string Name,
    /// <summary>
    /// DLC manifest
    /// </summary>
    string Manifest,
    string Names,
    string Keys
);
