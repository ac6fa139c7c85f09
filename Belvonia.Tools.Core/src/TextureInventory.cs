/*
 * Plain records describing a listed texture and reporting export progress.
 */
namespace Belvonia.Tools.Core;

public sealed record TextureInfo(int Index, string Name, int Width, int Height, string Format, int Mips, long Bytes, string Bucket, string Usage);

public sealed record ExportProgress(int Current, int Total, string Name);
