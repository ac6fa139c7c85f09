/*
 * Positional records with value equality, so two results with the same fields compare equal and
 * can be deduplicated in a set or dictionary.
 */
namespace Belvonia.Tools.Core.Dlc;

public sealed record DlcSource(string Path, string Hint);

public sealed record DlcFile(
    string Pack,
    string Source,
    string Target,
    string Kind,
    long Bytes,
    string DataType,
    string Reason
);

/// <summary>
/// Record equality compares the Parts array by reference, so two cars with identical but separately
/// built part lists are unequal.
/// </summary>
public sealed record DlcCar(
    string Pack,
    string Model,
    string GameName,
    string Make,
    string Text,
    string MakeText,
    bool Yft,
    bool Hi,
    bool Ytd,
    bool Handling,
    string[] Parts
);

public sealed record DlcIssue(string Level, string Text);

public sealed record DlcPack(
    string File,
    string Name,
    string Device,
    string Encryption,
    int Files
);
