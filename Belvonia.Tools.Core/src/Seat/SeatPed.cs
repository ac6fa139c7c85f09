/*
 * Scans a character folder and builds a PedLibrary: every sizeable .ydd is parsed, the first
 * drawable with bones supplies the skeleton, and the shortest-named drawable per slot in that
 * skeleton's directory is flattened into one packed mesh buffer. Textures from every .ytd are
 * pooled by name, missing diffuse names get a fallback, and .ycd clip dictionaries are indexed by
 * file name. Texture and Clip then decode on demand from that library and cache their results in
 * its Png and Clips maps. All CodeWalker access runs under LiveryEngine.Gate, and a file that
 * fails to read becomes a note instead of an exception.
 */
using CodeWalker.GameFiles;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Siren;
using SharpDX;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using System.Text.RegularExpressions;

namespace Belvonia.Tools.Core.Seat;

public static class SeatPed
{
    /// <summary>
    /// Longest edge, in pixels, that a served texture may have; larger images are scaled down with
    /// their aspect ratio kept.
    /// </summary>
    const int MaxEdge = 1024;
    /// <summary>
    /// Sampling rate for clip tracks; a clip lasting d seconds gets round(d*30)+1 frames.
    /// </summary>
    const int Fps = 30;

    public static PedLibrary Load(string folder)
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("ما لقينا مجلد البد: " + folder);
        var all = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
        // Files under 4096 bytes are skipped, and a file whose size can't be read is dropped
        // rather than failing the load.
        var yddFiles = all.Where(f => f.EndsWith(".ydd", StringComparison.OrdinalIgnoreCase))
            .Where(f => { try { return new FileInfo(f).Length >= 4096; } catch { return false; } }).ToList();
        if (yddFiles.Count == 0) throw new InvalidDataException("المجلد ما فيه ملفات YDD للبد.");

        var notes = new List<string>();

        // Every parse below holds LiveryEngine.Gate, the same lock that Texture and Clip take, so
        // parsing is serialized across callers.
        lock (LiveryEngine.Gate)
        {
            // load every ydd in the folder
            var drs = new List<(string Name, string Dir, Drawable Dr)>();
            Skeleton skel = null; string skeletonDir = null;
            // Sorting paths case-insensitively makes the skeleton choice deterministic: the first
            // drawable in that order with a non-empty bone list wins, and its directory later
            // limits which drawables become mesh parts.
            foreach (var path in yddFiles.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                // A file that throws adds a note and the loop moves on; drawables already added
                // from that file stay in the list.
                try
                {
                    var ydd = RpfFile.GetResourceFile<YddFile>(File.ReadAllBytes(path));
                    foreach (var dr in ydd?.Drawables ?? Array.Empty<Drawable>())
                    {
                        if (dr == null) continue;
                        drs.Add((Path.GetFileNameWithoutExtension(path), Path.GetDirectoryName(path), dr));
                        if (skel == null)
                        {
                            var b = dr.Skeleton?.Bones?.Items;
                            if (b != null && b.Length > 0) { skel = dr.Skeleton; skeletonDir = Path.GetDirectoryName(path); }
                        }
                    }
                }
                catch { notes.Add("ما انقرأ " + Path.GetFileName(path) + "."); }
            }
            // Without any bones there is nothing to skin or animate, so the load fails here.
            if (skel == null) throw new InvalidDataException("ما لقينا هيكل عظام البد (head_000_r.ydd).");
            var srcBones = skel.Bones.Items;
            // Unnamed bones are called bone_{index}, and the rest pose is flattened into [x,y,z],
            // [x,y,z,w] and [x,y,z] arrays.
            var bones = srcBones.Select((b, i) => new PedBone(
                string.IsNullOrWhiteSpace(b.Name) ? $"bone_{i}" : b.Name,
                (int)b.Tag, (int)b.ParentIndex,
                new[] { b.Translation.X, b.Translation.Y, b.Translation.Z },
                new[] { b.Rotation.X, b.Rotation.Y, b.Rotation.Z, b.Rotation.W },
                new[] { b.Scale.X, b.Scale.Y, b.Scale.Z })).ToList();
            var boneByTag = new Dictionary<int, int>();
            // Maps a bone tag to its index, and TryAdd keeps the first index when two bones share
            // a tag; Clip uses this map to find the rig bone an animation track drives.
            for (int i = 0; i < srcBones.Length; i++) boneByTag.TryAdd((int)srcBones[i].Tag, i);

            var parts = new List<PedPart>();
            // All geometry is appended to this one stream, and each PedPart records only its
            // vertex and index counts, in the same order as the data written here.
            using var mesh = new MemoryStream();
            using (var w = new BinaryWriter(mesh))
            {
                // one high-detail LOD per slot (pick the base variant, e.g. head_000_r)
                foreach (var pick in drs.Where(l => l.Dir == skeletonDir)
                    .GroupBy(l => Slot(l.Name))
                    .Select(g => g.OrderBy(l => l.Name.Length).First()))
                {
                    // Names such as lowr_000_r and lowr_000_r_x both map to slot lowr_000, so the
                    // 10-character one is taken; a tie in length keeps the earlier one in sorted
                    // path order.
                    var drName = pick.Name;
                    // Only High LOD models are written, so a drawable without them adds no parts.
                    var hi = pick.Dr.DrawableModels?.High ?? Array.Empty<DrawableModel>();
                    foreach (var dm in hi)
                    foreach (var geom in dm?.Geometries ?? Array.Empty<DrawableGeometry>())
                    {
                        if (geom == null) continue;
                        // Geometry without vertex or index data writes nothing and adds no part,
                        // which keeps the buffer and the parts list aligned.
                        var info = WriteGeometry(w, geom, srcBones.Length);
                        if (info == null) continue;
                        var samplers = SirenEngine.Samplers(geom.Shader);
                        // The first sampler whose key contains "diffuse" is used, otherwise the
                        // shader's first sampler, otherwise null.
                        var tex = samplers.FirstOrDefault(t => t.Key.Contains("diffuse", StringComparison.OrdinalIgnoreCase)).Value
                                  ?? samplers.Values.FirstOrDefault();
                        parts.Add(new(drName, tex, info.Value.Vertices, info.Value.Indices));
                    }
                }
                // Pushes the writer's buffered bytes into mesh before the block ends; ToArray on a
                // MemoryStream still returns its contents after the stream has been closed.
                w.Flush();
            }

            // textures (.ytd)
            var textures = new Dictionary<string, Texture>(StringComparer.OrdinalIgnoreCase);
            // Textures from every .ytd anywhere in the folder share one name-keyed pool, and with
            // TryAdd the first file enumerated keeps a duplicated name.
            foreach (var path in all.Where(f => f.EndsWith(".ytd", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    var ytd = new YtdFile(); ytd.Name = Path.GetFileName(path);
                    ytd.Load(File.ReadAllBytes(path));
                    foreach (var t in ytd.TextureDict?.Textures?.data_items ?? Array.Empty<Texture>())
                        if (t?.Name != null) textures.TryAdd(t.Name, t);
                }
                catch { notes.Add("ما انقرأ " + Path.GetFileName(path) + "."); }
            }
            // A part whose texture isn't pooled gets a slot fallback stored under the wanted name,
            // so a later Texture(name) call finds it; if no fallback exists, a note is added.
            for (int i = 0; i < parts.Count; i++)
            {
                var w = parts[i].Texture;
                if (string.IsNullOrEmpty(w) || textures.ContainsKey(w)) continue;
                var fb = FindSlotDiffFallback(w, textures);
                if (fb == null) { notes.Add("التكستشر " + w + " مو موجود."); continue; }
                textures[w] = fb;
                notes.Add("التكستشر " + w + " ← " + fb.Name);
                parts[i] = parts[i] with { Texture = w };
            }

            // clip dicts
            var ycds = new Dictionary<string, YcdFile>(StringComparer.OrdinalIgnoreCase);
            // Dictionary names stay in case-insensitive sorted order, and each value holds that
            // dictionary's distinct clip short names in ordinal order.
            var dicts = new SortedDictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in all.Where(f => f.EndsWith(".ycd", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    var ycd = RpfFile.GetResourceFile<YcdFile>(File.ReadAllBytes(path));
                    // Files without a clip map are skipped without a note, unlike parse failures,
                    // which record the exception message.
                    if (ycd?.ClipMapEntries == null) continue;
                    var name = Path.GetFileNameWithoutExtension(path);
                    // A later file with the same name, ignoring case, replaces the earlier one in
                    // both maps.
                    ycds[name] = ycd;
                    dicts[name] = ycd.ClipMapEntries.Select(e => e.Clip?.ShortName).OfType<string>().Distinct()
                        .OrderBy(n => n, StringComparer.Ordinal).ToList();
                }
                catch (Exception ex) { notes.Add("ما انقرأ " + Path.GetFileName(path) + ": " + ex.Message); }
            }

            return new PedLibrary
            {
                Folder = folder, Model = Path.GetFileName(skeletonDir) ?? "ped",
                Bones = bones, Parts = parts, Mesh = mesh.ToArray(), Dicts = dicts, Notes = notes,
                Textures = textures, Ycds = ycds, BoneByTag = boneByTag,
            };
        }
    }

    /// <summary>Decodes a DDS on demand, downscales, returns PNG.</summary>
    public static byte[] Texture(PedLibrary ped, string name)
    {
        // The cache is checked under its own lock, decoding runs under the shared gate, and the
        // PNG is stored under the cache lock again, so a cache hit never waits on the gate.
        lock (ped.Png) if (ped.Png.TryGetValue(name, out var png)) return png;
        if (!ped.Textures.TryGetValue(name, out var tex)) return null;
        byte[] pngBytes;
        lock (LiveryEngine.Gate)
        {
            using var img = TextureCodec.Decode(tex);
            if (Math.Max(img.Width, img.Height) > MaxEdge)
            {
                // For example, a 4096x2048 texture gives scale 0.25 and becomes 1024x512;
                // Math.Max(1, ...) keeps a very thin image from shrinking to zero width or height.
                var scale = (double)MaxEdge / Math.Max(img.Width, img.Height);
                img.Mutate(c => c.Resize(Math.Max(1, (int)(img.Width * scale)), Math.Max(1, (int)(img.Height * scale))));
            }
            using var ms = new MemoryStream();
            img.SaveAsPng(ms);
            pngBytes = ms.ToArray();
        }
        lock (ped.Png) ped.Png[name] = pngBytes;
        return pngBytes;
    }

    public static PedClip Clip(PedLibrary ped, string dict, string clip)
    {
        // The cache key joins dictionary and clip exactly as the caller passed them.
        var key = dict + "/" + clip;
        lock (ped.Clips) if (ped.Clips.TryGetValue(key, out var hit)) return hit;
        if (!ped.Ycds.TryGetValue(dict, out var ycd)) return null;

        PedClip result = null;
        lock (LiveryEngine.Gate)
        {
            // The first clip whose short name matches, ignoring case, is used.
            var entry = ycd.ClipMapEntries.FirstOrDefault(e => string.Equals(e.Clip?.ShortName, clip, StringComparison.OrdinalIgnoreCase));
            if (entry?.Clip == null) return null;
            // gather animations (single clip or a clip animation list)
            var anims = new List<(Animation A, float Start, float End, float Rate)>();
            float dur;
            switch (entry.Clip)
            {
                case ClipAnimation ca when ca.Animation != null:
                    anims.Add((ca.Animation, ca.StartTime, ca.EndTime, ca.Rate));
                    // A single clip plays its start-to-end window at its rate, so 0 to 2 s at rate
                    // 2 lasts 1 s; a non-positive rate counts as 1.
                    dur = (ca.EndTime - ca.StartTime) / (ca.Rate > 0 ? ca.Rate : 1f);
                    break;
                case ClipAnimationList cl:
                    foreach (var e in cl.Animations?.Data ?? new List<ClipAnimationsEntry>())
                        if (e?.Animation != null) anims.Add((e.Animation, e.StartTime, e.EndTime, e.Rate));
                    // A list uses its own Duration, and each entry keeps its own window and rate.
                    dur = cl.Duration;
                    break;
                default: return null;
            }
            if (anims.Count == 0) return null;
            // When no positive duration is known, the longest entry's rate-scaled window is used
            // instead.
            if (dur <= 0) dur = anims.Max(p => (p.End - p.Start) / (p.Rate > 0 ? p.Rate : 1f));

            // which rig bones each animation drives
            var rot = new Dictionary<int, (int Anim, int Track)>();  // bone idx -> animation/track
            var pos = new Dictionary<int, (int Anim, int Track)>();
            // Track 1 marks a rotation channel and track 0 a position channel; tags that aren't in
            // the rig are skipped, and when two animations drive one bone the later one wins.
            for (int a = 0; a < anims.Count; a++)
            {
                var ids = anims[a].A.BoneIds?.data_items ?? Array.Empty<AnimationBoneId>();
                for (int t = 0; t < ids.Length; t++)
                {
                    if (!ped.BoneByTag.TryGetValue((int)ids[t].BoneId, out var bi)) continue;
                    if (ids[t].Track == 1) rot[bi] = (a, t);
                    else if (ids[t].Track == 0) pos[bi] = (a, t);
                }
            }
            // At least two frames are produced; a 1.5 s clip gives round(45)+1 = 46 frames, with
            // the last one at exactly 1.5 s.
            int frames = Math.Max(2, (int)Math.Round(dur * Fps) + 1);
            var dRot = rot.Keys.Order().ToArray();
            var dPos = pos.Keys.Order().ToArray();
            // Layout is frame-major: the rotation of driven bone d in frame f starts at
            // (f*dRot.Length+d)*4 as x,y,z,w, and positions follow the same scheme with three
            // floats.
            var rotArr = new float[frames * dRot.Length * 4];
            var posArr = new float[frames * dPos.Length * 3];
            for (int f = 0; f < frames; f++)
            {
                // The time is clamped to dur so that rounding in the frame count never samples
                // past the end.
                var t = Math.Min(dur, f / (float)Fps);
                var frames01 = anims.Select(p =>
                {
                    // Clip time t becomes Start + t*Rate, clamped to the entry's window and to
                    // just under the animation's own Duration; the frame position is computed once
                    // per animation per frame and shared by all its bones.
                    var local = Math.Clamp(p.Start + t * (p.Rate > 0 ? p.Rate : 1f), p.Start, Math.Max(p.Start, p.End));
                    local = Math.Min(local, p.A.Duration - 0.0001f);
                    return p.A.GetFramePosition(Math.Max(0f, local));
                }).ToArray();
                for (int d = 0; d < dRot.Length; d++)
                {
                    var g = rot[dRot[d]];
                    var q = anims[g.Anim].A.EvaluateQuaternion(frames01[g.Anim], g.Track, true);
                    q.Normalize();
                    int o = (f * dRot.Length + d) * 4;
                    rotArr[o] = q.X; rotArr[o + 1] = q.Y; rotArr[o + 2] = q.Z; rotArr[o + 3] = q.W;
                }
                for (int d = 0; d < dPos.Length; d++)
                {
                    var g = pos[dPos[d]];
                    var v = anims[g.Anim].A.EvaluateVector4(frames01[g.Anim], g.Track, true);
                    int o = (f * dPos.Length + d) * 3;
                    posArr[o] = v.X; posArr[o + 1] = v.Y; posArr[o + 2] = v.Z;
                }
            }
            result = new PedClip(dict, clip, dur, Fps, frames, dRot, rotArr, dPos, posArr);
        }
        // Only successful results are cached; every early null return leaves the cache untouched.
        lock (ped.Clips) ped.Clips[key] = result;
        return result;
    }

    // ---------------- internals ----------------

    static string Slot(string name)
    {
        var parts = name.Split('_');
        // Keeps the first two underscore-separated tokens, so lowr_000_r becomes lowr_000; a name
        // with no underscore is its own slot.
        return parts.Length >= 2 ? parts[0] + "_" + parts[1] : name;
    }

    static Texture FindSlotDiffFallback(string want, Dictionary<string, Texture> lookup)
    {
        // Only names shaped like slot_diff_NNN... qualify; any other name gets no fallback.
        var m = Regex.Match(want, @"^(?<slot>[a-z]+)_diff_(?<idx>\d+)(?<rest>.*)$", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        string slot = m.Groups["slot"].Value, rest = m.Groups["rest"].Value;
        // Tried in order: index 000 with the same suffix, then 000_a_whi, then 000_a_uni;
        // uppr_diff_003_a_whi tries uppr_diff_000_a_whi first.
        string[] cands = { slot + "_diff_000" + rest, slot + "_diff_000_a_whi", slot + "_diff_000_a_uni" };
        foreach (var c in cands)
            if (lookup.TryGetValue(c, out var t)) return t;
        // As a last resort, any pooled texture whose name starts with slot_diff_ is returned, in
        // enumeration order; the result is null if there is none.
        return lookup.FirstOrDefault(kv => kv.Key.StartsWith(slot + "_diff_", StringComparison.OrdinalIgnoreCase)).Value;
    }

    /// <summary>Writes positions (f32x3), normals (f32x3), UVs (f32x2), blend weights (f32x4), bone remaps
    /// (u16x4), then u32 indices. Returns null when the geometry has no vertex or index data.</summary>
    static (int Vertices, int Indices)? WriteGeometry(BinaryWriter writer, DrawableGeometry geom, int boneCount)
    {
        // Vertex data comes from the geometry itself, otherwise from the buffer's Data1, otherwise
        // from Data2.
        var vd = geom.VertexData ?? geom.VertexBuffer?.Data1 ?? geom.VertexBuffer?.Data2;
        ushort[] idx = geom.IndexBuffer?.Indices;
        if (vd?.VertexBytes == null || vd.Info == null || idx == null || vd.VertexCount == 0 || idx.Length == 0) return null;
        int n = vd.VertexCount;
        // Each attribute is written as its own block over all n vertices, so every block starts at
        // a fixed multiple of n.
        for (int i = 0; i < n; i++)
        {
            var p = LiveryEngine.ReadVec3(vd, i, VertexSemantics.Position);
            writer.Write(p.X); writer.Write(p.Y); writer.Write(p.Z);
        }
        for (int i = 0; i < n; i++)
        {
            var nrm = LiveryEngine.ReadVec3(vd, i, VertexSemantics.Normal);
            // Near-zero normals are written as read, since normalizing them would divide by almost
            // zero.
            if (nrm.LengthSquared() > 1e-8f) nrm.Normalize();
            writer.Write(nrm.X); writer.Write(nrm.Y); writer.Write(nrm.Z);
        }
        // Exactly n pairs must come back here, or every later block shifts.
        foreach (var (u, v) in SirenEngine.Uvs(geom, n)) { writer.Write(u); writer.Write(v); }
        var info = vd.Info;
        // Weights and indices are read as raw bytes, four at each component's offset, only when
        // both semantics are present.
        bool hasWeights = LiveryEngine.Has(info, VertexSemantics.BlendWeights) && LiveryEngine.Has(info, VertexSemantics.BlendIndices);
        int weightsOff = hasWeights ? info.GetComponentOffset((int)VertexSemantics.BlendWeights) : 0;
        int indicesOff = hasWeights ? info.GetComponentOffset((int)VertexSemantics.BlendIndices) : 0;
        int stride = vd.VertexStride;
        var raw = vd.VertexBytes;
        var bids = geom.BoneIds;
        var rem = new ushort[n * 4];
        for (int i = 0; i < n; i++)
        {
            // without usable weights the vertex is bound fully to bone 0
            int off = i * stride;
            // Vertices whose bytes would run past the buffer are treated like vertices without
            // weights, and their remap row keeps the array's default zeros.
            if (!hasWeights || off + Math.Max(weightsOff, indicesOff) + 4 > raw.Length)
            {
                writer.Write(1f); writer.Write(0f); writer.Write(0f); writer.Write(0f);
                continue;
            }
            // Byte weights are divided by their sum, so 192,64,0,0 becomes 0.75,0.25,0,0; an
            // all-zero set falls back to 1,0,0,0.
            float total = 0; for (int k = 0; k < 4; k++) total += raw[off + weightsOff + k];
            for (int k = 0; k < 4; k++)
            {
                writer.Write(total > 0 ? raw[off + weightsOff + k] / total : (k == 0 ? 1f : 0f));
                // remap bone id through the geometry bone-id table so it matches the rig bone tags
                int b = raw[off + indicesOff + k];
                if (bids != null && b < bids.Length) b = bids[b];
                // An index that is still at or above the rig's bone count after the table lookup
                // becomes 0.
                rem[i * 4 + k] = (ushort)(b < boneCount ? b : 0);
            }
        }
        // Remaps are written only after all weights, because the weight block is written from
        // inside the loop.
        foreach (var b in rem) writer.Write(b);
        // The 16-bit indices are widened to u32 as they are written.
        foreach (var i in idx) writer.Write((uint)i);
        return (n, idx.Length);
    }
}
