/*
 * Immutable per-wheel adjustment of offset, camber and toe, with value equality.
 */
namespace Belvonia.Tools.Core.Wheels;

public sealed record WheelEdit(float Offset, float Camber, float Toe);
