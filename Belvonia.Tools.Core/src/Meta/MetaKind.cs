namespace Belvonia.Tools.Core.Meta;

/// <summary>What a metadata file is, from its root element or its file name.</summary>
public enum MetaKind
{
    Other,
    Manifest,
    Vehicles,
    Carcols,
    Variations,
    Handling,
    Layouts,
}
