namespace Belvonia.Tools.Core.Meta;

/// <summary>
/// Aggregated metadata answer for one mod folder: file presence plus the
/// identity and health problems found in it.
/// </summary>
public sealed record MetaReport(
    MetaFileInfo[] Files,
    VehicleView[] Vehicles,
    WheelView[] Wheels,
    KitView[] Kits,
    MetaProblem[] Problems,
    ManifestView Manifest,
    int SuggestedKitId);
