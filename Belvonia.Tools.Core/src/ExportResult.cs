using System.Collections.Generic;

namespace Belvonia.Tools.Core;

// The shrunk copy of a texture dictionary that YtdEngine.Export gives back.
public sealed record ExportResult(
    byte[] Data,
    string FileName,
    long Before,
    long After,
    int Resized,             // textures shrunk to the target
    int Kept,                // chosen textures already within the target, left as they were
    IReadOnlyList<string> FailedNames // textures whose shrinking threw, left as they were
);
