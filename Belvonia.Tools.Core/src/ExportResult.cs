using System.Collections.Generic;

namespace Belvonia.Tools.Core;

// Kết quả export 1 archive (RPF / YTD / YDD)
public sealed record ExportResult(
    byte[] Data,
    string FileName,
    long Before,
    long After,
    int Resized,             // số texture bị ép size (TryReduceOne)
    int Kept,                // số texture giữ nguyên lớn
    IReadOnlyList<string> FailedNames // texture không đạt target dù ép tối đa
);
