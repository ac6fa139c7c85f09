/*
 * Holds one decal placement and maps image points to surface coordinates. A point is taken
 * relative to the centre Cx,Cy, optionally mirrored, rotated in quarter turns, scaled by S and
 * offset to X,Y.
 */
namespace Belvonia.Tools.Core.Livery;

/// <summary>
/// وضع الملصق على خريطة وحدة: يحول نقطة من الصورة إلى موقع على سطح المجسم.
/// </summary>
public sealed class LiveryPlacement
{
    /// <summary>التحويل من نقطة في الصورة إلى موقع على سطح الموديل.</summary>
    public (float x, float y) Apply(float px, float py)
    {
        var dx = px - Cx;
        var dy = py - Cy;
        if (Flip) dx = -dx;

        // Negative Rot is normalised, so -1 becomes 3. Each turn maps (dx,dy) to (-dy,dx), so
        // (1,0) becomes (0,1).
        var turns = ((Rot % 4) + 4) % 4;
        for (var i = 0; i < turns; i++)
        {
            var tmp = -dy;
            dy = dx;
            dx = tmp;
        }

        return (X + dx * S, Y + dy * S);
    }

    public bool On { get; set; } = true;
    public int View { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Cx { get; set; }
    public float Cy { get; set; }
    public float S { get; set; } = 0.1f;
    public int Rot { get; set; }
    public bool Flip { get; set; }
}
