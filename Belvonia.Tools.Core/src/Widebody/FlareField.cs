/*
 * Pushes mirrored body vertices sideways along x, away from flare polylines in the y–z plane.
 * Offset takes the strongest push from any nearby flare. The push is faded by distance to the line
 * and by how close |x| is to that flare's outer limit. Move applies the push and uses central
 * differences of Offset to tilt normals and tangents.
 */
using SharpDX;

namespace Belvonia.Tools.Core.Widebody;

public sealed class FlareField
{
	private readonly (Vector2[] Line, float Outer, float Width, float Spread, Vector4 Box)[] _flares;
	private readonly string _shape;
	private readonly float _depth;

	public FlareField(IReadOnlyList<WidebodyFlare> flares, string shape, float depth)
	{
		_shape = shape;
		// The lower bound keeps the gate's divisor above zero.
		_depth = Math.Clamp(depth, 0.05f, 1);
		_flares = flares
			.Where(x => x.Points.Length >= 2 && x.Width != 0 && x.Spread > 0.005f).Select(x =>
			{
				var line = x.Points.Select(p => new Vector2(p[1], p[2])).ToArray();
				// The box is padded by Spread so that the first check in Offset can skip far
				// flares before any distance is computed.
				return (line, x.Outer, x.Width, x.Spread, new Vector4(line.Min(p => p.X) - x.Spread, line.Min(p => p.Y) - x.Spread, line.Max(p => p.X) + x.Spread, line.Max(p => p.Y) + x.Spread));
			}).ToArray();
	}

	public bool Empty => _flares.Length == 0;
	public float Offset(float a, float y, float z)
	{
		float strongest = 0;
		foreach (var (line, outer, width, spread, box) in _flares)
		{
			if (y < box.X || y > box.Z || z < box.Y || z > box.W) continue;
			// Example: with outer 1.0 and depth 0.2, a=0.8 gives 0, a=0.9 gives Smooth(0.5)=0.5,
			// and a≥1.0 gives 1.
			float gate = Smooth((a - (outer - _depth)) / _depth);
			if (gate <= 0) continue;
			float distance = Distance(line, new Vector2(y, z));
			if (distance >= spread) continue;
			float value = width * Profile(1 - distance / spread) * gate;
			// Only the largest-magnitude value is kept, so overlapping flares never stack.
			if (Math.Abs(value) > Math.Abs(strongest)) strongest = value;
		}
		return strongest;
	}

	private float Profile(float t) => _shape switch
	{
		"round" => MathF.Sin(Math.Clamp(t, 0, 1) * MathF.PI / 2),
		"sharp" => MathF.Pow(Math.Clamp(t, 0, 1), 2.2f),
		_ => Smooth(t),
	};
	private static float Smooth(float t)
	{
		t = Math.Clamp(t, 0, 1);
		return t * t * (3 - 2 * t);
	}
	private static float Distance(Vector2[] line, Vector2 p)
	{
		float best = float.MaxValue;
		for (int i = 0; i + 1 < line.Length; i++)
		{
			var a = line[i]; var d = line[i + 1] - a;
			float length = d.LengthSquared();
			// A segment with zero length counts as a single point.
			float u = length > 1e-10f ? Math.Clamp(Vector2.Dot(p - a, d) / length, 0, 1) : 0;
			best = Math.Min(best, (a + d * u - p).LengthSquared());
		}
		return MathF.Sqrt(best);
	}

	public (Vector3 Position, Vector3 Normal, Vector3 Tangent, float Sample) Move(Vector3 p, Vector3 n, Vector3 t)
	{
		float a = Math.Abs(p.X), offset = Offset(a, p.Y, p.Z);
		if (offset == 0 || p.X == 0) return (p, n, t, 0);
		// Near the centerline the lower sample is clamped to 0, so the divisor is the real span,
		// not 0.004.
		float da = (Offset(a + 0.002f, p.Y, p.Z) - Offset(Math.Max(0, a - 0.002f), p.Y, p.Z)) / (a >= 0.002f ? 0.004f : 0.002f + a);
		float dy = (Offset(a, p.Y + 0.002f, p.Z) - Offset(a, p.Y - 0.002f, p.Z)) / 0.004f;
		float dz = (Offset(a, p.Y, p.Z + 0.002f) - Offset(a, p.Y, p.Z - 0.002f)) / 0.004f;
		int side = Math.Sign(p.X); float s = 1 + da;
		// This scales and tilts the normal by the inverse transpose of x' = x + side·f(|x|,y,z).
		var normal = new Vector3(n.X / s, n.Y - side * dy * n.X / s, n.Z - side * dz * n.X / s);
		var tangent = new Vector3(t.X * s + side * dy * t.Y + side * dz * t.Z, t.Y, t.Z);
		if (normal.LengthSquared() > 1e-12f) normal = Vector3.Normalize(normal);
		if (tangent.LengthSquared() > 1e-12f) tangent = Vector3.Normalize(tangent);
		return (new(p.X + side * offset, p.Y, p.Z), normal, tangent, offset);
	}
}
