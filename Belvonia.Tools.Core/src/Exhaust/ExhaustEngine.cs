/*
 * Reports and edits the exhaust bones of a car model, which are the sixteen names in Names.
 * Inspect loads one model and counts how many vertices of its main slots are bound to each exhaust
 * bone, then returns each bone's absolute pose with that count. Apply checks every edit first,
 * then moves or adds the named bones in each model handed in and saves it. It then reloads the
 * saved bytes to measure how far each bone landed from where it was asked to go. Both methods load
 * inside the lock on LiveryEngine.Gate, so they never run alongside each other.
 */
using System.IO;

using SharpDX;

using Belvonia.Tools.Core.Livery;

using CodeWalker.GameFiles;

namespace Belvonia.Tools.Core.Exhaust;

/// <summary>
/// Finds and places a car's exhausts.
/// </summary>
/// <remarks>
/// The flames come out where a bone named "exhaust" (or "exhaust_2" … "exhaust_16") is.
/// Moving that bone moves them.
/// </remarks>
public static class ExhaustEngine
{
    /// <summary>The names the game reads, in priority order.</summary>
    public static readonly IReadOnlyList<string> Names =
        ["exhaust", .. from i in Enumerable.Range(2, 15) select $"exhaust_{i}"];

    /// <summary>
    /// Matching ignores case, so "Exhaust_3" counts, and a null name never does.
    /// </summary>
    private static bool IsExhaust(string? name) =>
        name is not null && Names.Contains(name, StringComparer.OrdinalIgnoreCase);

    private static (float[] Position, float[] Rotation) Pose(Matrix m)
    {
        // Scale is thrown away, and the rotation is normalized so callers get a unit quaternion as
        // x, y, z, w.
        m.Decompose(out _, out var r, out var p);
        r.Normalize();
        return ([p.X, p.Y, p.Z], [r.X, r.Y, r.Z, r.W]);
    }

    /// <summary>What it knows about a car's exhausts.</summary>
    public static ExhaustInspection Inspect(byte[] data, string fileName)
    {
        lock (LiveryEngine.Gate)
        {
            var yft = LiveryEngine.Load(data, fileName);
            var bones = yft.Fragment.Drawable.Skeleton?.Bones?.Items ?? [];

            // what sits on each one
            var riders = new Dictionary<int, int>();
            // Only main slots are counted, and each vertex adds one to its bone's tally.
            foreach (var s in LiveryEngine.Analyze(yft).Slots.Where(s => s.Main))
            {
                var vd = LiveryEngine.VertexDataOf(s.Geometry);
                if (vd is null)
                {
                    continue;
                }

                // A slot bound to one bone puts every vertex on it, so a slot on bone 7 with 120
                // vertices adds 120 to riders[7]. Otherwise each vertex's own bone is used.
                var bs = s.Bone >= 0 ? Enumerable.Repeat(s.Bone, vd.VertexCount) : LiveryEngine.VertexBones(s, vd);
                foreach (var b in bs)
                {
                    // Bones outside the skeleton, or not named as exhausts, are skipped; the uint
                    // cast makes the upper bound check.
                    if (b >= 0 && (uint)b < bones.Length && IsExhaust(bones[b]?.Name))
                    {
                        riders[b] = riders.GetValueOrDefault(b) + 1;
                    }
                }
            }

            // The bones are sorted by their place in Names, so exhaust comes before exhaust_2 and
            // exhaust_10 comes after exhaust_9, whatever order the skeleton holds them in. A bone
            // nothing rides on reports 0.
            var found = bones.Where(b => IsExhaust(b?.Name))
                .OrderBy(b => Names.ToList().FindIndex(n => string.Equals(n, b.Name, StringComparison.OrdinalIgnoreCase)))
                .Select(b =>
                {
                    var (p, q) = Pose(b.AbsTransform);
                    return new ExhaustBone(b.Name.ToLowerInvariant(), (int)b.Index, b.Parent?.Name ?? "", p, q,
                        riders.GetValueOrDefault((int)b.Index));
                })
                .ToList();
            return new ExhaustInspection(LiveryEngine.ModelName(fileName), found, Names);
        }
    }

    /// <summary>
    /// Sets where a car's exhausts are, in every model handed in.
    ///
    /// <para>
    /// A car's _hi_ model is a separate skeleton the game only shows close up — move the low one
    /// and the flames come out of the old place up close, so this is handed both
    /// and puts both in the same spot.
    /// </para>
    /// </summary>
    public static ExhaustResult Apply(IReadOnlyList<(string Name, byte[] Data)> yfts, IReadOnlyList<ExhaustEdit> edits)
    {
        var set = new List<(string Name, Vector3 Position, Quaternion Rotation)>();
        foreach (var e in edits)
        {
            // Lowercasing lets the ordinal duplicate check below treat "Exhaust" and "exhaust" as
            // the same edit.
            var name = e.Name?.Trim().ToLowerInvariant() ?? "";
            if (!IsExhaust(name))
            {
                throw new InvalidOperationException($"{e.Name} isn't an exhaust bone the game reads (exhaust, exhaust_2 … exhaust_16).");
            }

            // Position must be exactly three finite numbers and rotation exactly four. NaN or
            // infinity anywhere rejects the whole call before any file is loaded.
            if (e.Position is not { Length: 3 } || e.Position.Any(v => !float.IsFinite(v)) ||
                e.Rotation is not { Length: 4 } || e.Rotation.Any(v => !float.IsFinite(v)))
            {
                throw new InvalidOperationException($"{name} has a broken position or rotation.");
            }

            var q = new Quaternion(e.Rotation[0], e.Rotation[1], e.Rotation[2], e.Rotation[3]);
            // A quaternion with length under 0.001 cannot be normalized into a direction, so it is
            // refused.
            if (q.LengthSquared() < 1e-6f)
            {
                throw new InvalidOperationException($"{name} has a broken rotation.");
            }

            q.Normalize();
            if (set.Any(w => w.Name == name))
            {
                throw new InvalidOperationException($"{name} is set twice.");
            }

            set.Add((name, new Vector3(e.Position[0], e.Position[1], e.Position[2]), q));
        }

        // An empty edit list fails here rather than rewriting the files unchanged.
        if (set.Count == 0)
        {
            throw new InvalidOperationException("Nothing changed yet.");
        }

        lock (LiveryEngine.Gate)
        {
            var files = new List<LiveryFile>();
            var checks = new List<ExhaustCheck>();
            var notes = new List<string>();
            var moved = 0;
            var made = 0;

            // Every model gets the same set of edits. A model with no skeleton throws, and nothing
            // is returned for any model.
            foreach (var (path, data) in yfts)
            {
                var yft = LiveryEngine.Load(data, path);
                var skel = yft.Fragment.Drawable.Skeleton;
                var bones = skel?.Bones?.Items?.ToList();
                if (skel is null || bones is null || bones.Count == 0)
                {
                    throw new InvalidDataException($"{path} has no skeleton.");
                }

                // a new exhaust hangs off the parent of an existing one, else off the root bone
                var parent = bones.FirstOrDefault(b => IsExhaust(b.Name))?.Parent
                             ?? bones.FirstOrDefault(b => b.ParentIndex < 0)
                             ?? bones[0];

                var added = false;
                foreach (var (name, position, rotation) in set)
                {
                    // The match ignores case, so an existing bone is moved instead of a second one
                    // being added with the same name.
                    var bone = bones.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (bone is null)
                    {
                        bone = SkeletonEdit.Add(bones, name, parent, path);
                        added = true;
                        // Counts come from the first model only, so a car handed in with its _hi
                        // model reports each bone once, not twice.
                        if (files.Count == 0)
                        {
                            made++;
                        }
                    }
                    else if (files.Count == 0)
                    {
                        moved++;
                    }

                    SkeletonEdit.Place(bone, position, rotation);
                }

                // This runs once after all placements, and added says whether any bone was created
                // in this model.
                SkeletonEdit.Finish(yft, skel, bones, added);

                var bytes = yft.Save();
                files.Add(new LiveryFile(Path.GetFileName(path), bytes));

                // prove the write: reading back gives back where it was put
                var back = LiveryEngine.Load(bytes, path).Fragment.Drawable.Skeleton?.Bones?.Items ?? [];
                foreach (var (name, position, rotation) in set)
                {
                    var bone = back.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (bone is null)
                    {
                        // A bone missing after reload is recorded as infinitely far, 180 degrees
                        // off and failing the hash check.
                        checks.Add(new ExhaustCheck(Path.GetFileName(path), name, float.PositiveInfinity, 180f, false));
                        continue;
                    }

                    var m = bone.AbsTransform;
                    // Both directions turn the -Y axis, placed by the saved absolute transform and
                    // aimed by the requested rotation. The angle between them is the twist: a dot
                    // of 1 gives 0 degrees, and a dot of 0 gives 90.
                    var placed = Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitY, m));
                    var aimed = Vector3.Transform(-Vector3.UnitY, rotation);
                    var twist = MathF.Acos(Math.Clamp(Vector3.Dot(placed, aimed), -1f, 1f)) * 180f / MathF.PI;
                    // The last flag holds when the bone's tag equals the hash of its name.
                    checks.Add(new ExhaustCheck(Path.GetFileName(path), name, Vector3.Distance(m.TranslationVector, position), twist,
                        bone.Tag == CodeWalker.GameFiles.Bone.CalculateBoneHash(name)));
                }
            }

            // A missing _hi model only adds a note, and the edits still go through.
            if (!yfts.Any(y => y.Name.EndsWith("_hi.yft", StringComparison.OrdinalIgnoreCase)))
            {
                notes.Add("No _hi.yft was opened with the car. Add it so the flames come out of the same spot up close.");
            }

            // Each file carries just its file name, not the path it came in with.
            return new ExhaustResult(files, moved, made, checks, notes);
        }
    }
}
