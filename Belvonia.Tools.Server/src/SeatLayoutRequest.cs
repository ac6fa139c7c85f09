/*
 * Carries a custom seat layout: the built-in layout it starts from, its new name, the steering
 * wheel offset and the extra seat bones.
 */
namespace Belvonia.Tools.Server;

public sealed record SeatLayoutRequest(string Layout, string Name, float[]? Wheel, string[]? Bones);
