/*
 * Builds custom vehicle seat layouts and saves edited seat bones into a vehicle model.
 * CustomLayout copies a built-in layout from an embedded XML, appends seat and entry items taken
 * from donor layouts chosen through an embedded bone-to-donor JSON map, and sets the steering
 * wheel offset. Save loads the model under the LiveryEngine lock, adds new seat bones, applies
 * position offsets, rebuilds transforms, applies seat rotations, rebuilds again, then shifts
 * skinned vertices for moved non-seat bones before writing the bytes back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using Belvonia.Tools.Core.Livery;
using CodeWalker.GameFiles;
using SharpDX;
using Quaternion = SharpDX.Quaternion;
using Vector3 = SharpDX.Vector3;

namespace Belvonia.Tools.Core.Seat;

// صناعة المقاعد: تبني لياوت مقاعد جديد مبني من لياوت موجود بالنسخة المثبتة (ما نخترع مقاعد)، وتحفظ
// مواقع عظام المقاعد بعد تعديلها — مع إزاحة الشبكة المغلفة تلقائياً حتى تلحق بالعظام المزاحة.
public static class SeatEngine
{
    /// <summary>
    /// A seat bone to create: Position holds x, y, z and Rotation holds a quaternion as x, y, z, w,
    /// which is checked in Save. Parent is a bone name tried first when attaching it.
    /// </summary>
    public sealed record AddedSeat(float[] Position, float[] Rotation, string Parent);

    // لياوتات المركبة المدمجة (من CVehicleMetadataMgr) — نسخة مثبتة عندنا.
    private static readonly Lazy<Dictionary<string, XElement>> Layouts = new(() =>
    {
        using var s = typeof(SeatEngine).Assembly.GetManifestResourceStream("Belvonia.Tools.Core.Seat.VehicleLayouts.xml")
                      ?? throw new InvalidOperationException("VehicleLayouts.xml is not embedded.");
        var doc = XDocument.Load(s).Root!;
        // Keys are layout names, matched without case; two items whose names differ only by case
        // make ToDictionary throw, and Lazy keeps that exception for every later access.
        return doc.Elements("Item").ToDictionary(i => i.Element("Name")!.Value.Trim(), StringComparer.OrdinalIgnoreCase);
    });

    // بانيهة المقاعد: كل عظمة مقعد تساوي المقعد اللي يجيها بالترتيب في لياوت مبني منه.
    // نولّد منها القوالب للعظام الجديدة: قالب المقعد + قالب الدخول.
    private sealed record SeatDonor(string Layout, int Index, int Entry);

    private static readonly Lazy<Dictionary<string, SeatDonor>> BoneDonors = new(() =>
    {
        using var s = typeof(SeatEngine).Assembly.GetManifestResourceStream("Belvonia.Tools.Core.Seat.SeatBones.json")
                      ?? throw new InvalidOperationException("SeatBones.json is not embedded.");
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var map = JsonSerializer.Deserialize<Dictionary<string, SeatDonor>>(s, options)
                  ?? throw new InvalidOperationException("SeatBones.json is empty.");
        // The deserializer builds an ordinal dictionary, so it is copied with a case-insensitive
        // comparer; keys that differ only by case would throw here.
        return new Dictionary<string, SeatDonor>(map, StringComparer.OrdinalIgnoreCase);
    });

    /// <param name="wheel">إزاحة المقود — كل مقعد سائق يعرض وين تمسكه اليد. ما تطبق تلقائياً.</param>
    /// <param name="extraBones">مقاعد إضافية بعظام الملف الموجودة — الملف يبقى بعظامه الأصلية.</param>
    public static string CustomLayout(string baseLayout, string name, float[] wheel, IReadOnlyList<string>? extraBones = null)
    {
        if (!Layouts.Value.TryGetValue(baseLayout, out var template))
            throw new InvalidOperationException($"{baseLayout} مو من لياوتات اللعبة.");
        // The wheel offset must be exactly three finite numbers or no XML is built at all.
        if (wheel == null || wheel.Length != 3 || wheel.Any(v => !float.IsFinite(v)))
            throw new InvalidOperationException("SteeringWheelOffset غلط.");
        // Fixed six decimals with the invariant culture, e.g. 0.5f becomes "0.500000" whatever the
        // machine locale.
        string F(float v) => v.ToString("0.000000", CultureInfo.InvariantCulture);

        // A deep copy, so edits never reach the cached template shared by later calls.
        var seats = new XElement(template);
        seats.Element("Name")!.Value = name;
        seats.AddFirst(new XComment($" Belvonia: based on {baseLayout} "));
        var seatsNode = seats.Element("Seats") ?? throw new InvalidOperationException($"{baseLayout} ما فيه مقاعد.");
        // When the base layout has no EntryPoints element, extra seats are still added but their
        // entry items are dropped.
        var entries = seats.Element("EntryPoints");

        foreach (var b in extraBones ?? [])
        {
            if (string.IsNullOrWhiteSpace(b)) continue;
            // Both the bone name and its donor layout must be known; otherwise the whole call
            // throws rather than skipping one bone.
            if (!BoneDonors.Value.TryGetValue(b, out var donor) ||
                !Layouts.Value.TryGetValue(donor.Layout, out var donorLayout))
                throw new InvalidOperationException($"{b} مو عظمة مقعد معروفة.");
            var donorSeats = donorLayout.Element("Seats")?.Elements("Item").ToList() ?? [];
            if (donor.Index < 0 || donor.Index >= donorSeats.Count)
                throw new InvalidOperationException($"{b} ما له مقعد في {donor.Layout}.");
            var seat = new XElement(donorSeats[donor.Index]);
            var info = seat.Element("SeatInfo")?.Attribute("ref")?.Value;
            // A seat whose SeatInfo ref already exists is skipped together with its entry point,
            // so repeated or overlapping bones add nothing; a seat with no ref is always added.
            if (info != null && seatsNode.Elements("Item").Any(s => s.Element("SeatInfo")?.Attribute("ref")?.Value == info)) continue;
            seatsNode.Add(seat);
            // A negative Entry means the donor seat has no entry point to copy; an out-of-range
            // Entry is ignored silently below.
            if (donor.Entry >= 0 && entries != null)
            {
                var donorEntries = donorLayout.Element("EntryPoints")?.Elements("Item").ToList() ?? [];
                if (donor.Entry < donorEntries.Count)
                {
                    var entry = new XElement(donorEntries[donor.Entry]);
                    var entryRef = entry.Element("EntryPointInfo")?.Attribute("ref")?.Value;
                    // An entry with no ref is always appended; one with a ref is appended only if
                    // no existing entry uses it.
                    if (entryRef == null || entries.Elements("Item").All(e => e.Element("EntryPointInfo")?.Attribute("ref")?.Value != entryRef))
                        entries.Add(entry);
                }
            }
        }

        var wheelNode = seats.Element("SteeringWheelOffset");
        // A missing SteeringWheelOffset is created and appended as the last child of the layout.
        if (wheelNode == null) { wheelNode = new XElement("SteeringWheelOffset"); seats.Add(wheelNode); }
        wheelNode.SetAttributeValue("x", F(wheel[0]));
        wheelNode.SetAttributeValue("y", F(wheel[1]));
        wheelNode.SetAttributeValue("z", F(wheel[2]));
        var doc = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            new XElement("CVehicleMetadataMgr", new XElement("VehicleLayoutInfos", seats)));
        // XDocument.ToString leaves out the declaration, so it is written by hand before the
        // indented root.
        return $"{doc.Declaration}{Environment.NewLine}{doc.Root}";
    }

    /// <summary>ثبيت التعديلات على نسخة محمّلة من الإطار — المستدعي يحفظها بمذكرته نفسها</summary>
    public static byte[] Save(
        byte[] yftData, string yftName,
        IReadOnlyDictionary<string, float[]> offsets, IReadOnlyDictionary<string, float[]> rotations,
        IReadOnlyDictionary<string, AddedSeat>? additions, out IReadOnlyList<string> skipped)
    {
        // The whole load, edit and save runs under the same lock LiveryEngine uses.
        lock (LiveryEngine.Gate)
        {
            var yft = LiveryEngine.Load(yftData, yftName);
            var skeleton = yft.Fragment.Drawable.Skeleton;
            var bones = skeleton?.Bones?.Items;
            // Files without a skeleton or with no bones throw before anything is changed.
            if (bones == null || bones.Length == 0)
                throw new InvalidDataException("الملف ما فيه عظام.");
            var skippedList = new List<string>();

            // أول شي نضيف المقاعد الجديدة: كل عظمة تنربط بأبوها المحدد، وإلا بـ chassis، وإلا بالجذر.
            if (additions is { Count: > 0 })
            {
                var all = bones.ToList();
                bool any = false;
                foreach (var (name, added) in additions)
                {
                    // Any added name without the seat_ prefix fails the whole save; an existing
                    // name is skipped without being reported.
                    if (!name.StartsWith("seat_", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException($"{name} مو اسم عظمة مقعد.");
                    if (all.Any(b => string.Equals(b?.Name, name, StringComparison.OrdinalIgnoreCase))) continue;
                    if (added.Position is not { Length: 3 } || added.Rotation is not { Length: 4 }
                        || added.Position.Any(v => !float.IsFinite(v)) || added.Rotation.Any(v => !float.IsFinite(v)))
                        throw new InvalidOperationException($"{name} موقعه أو ميلانه غلط.");
                    // Parent fallback: the named bone, then chassis, then the first bone with a
                    // negative ParentIndex; null entries count as index 0 and are never taken as
                    // the root.
                    var parent = all.FirstOrDefault(b => string.Equals(b?.Name, added.Parent, StringComparison.OrdinalIgnoreCase))
                                 ?? all.FirstOrDefault(b => string.Equals(b?.Name, "chassis", StringComparison.OrdinalIgnoreCase))
                                 ?? all.FirstOrDefault(b => (b?.ParentIndex ?? 0) < 0)
                                 ?? throw new InvalidDataException("ما لقيت عظمة أساسية أربط فيها المقعد.");
                    var rot = new Quaternion(added.Rotation[0], added.Rotation[1], added.Rotation[2], added.Rotation[3]);
                    if (rot.LengthSquared() < 1e-8f) rot = Quaternion.Identity;   // ميلان صفر يخرب الـ transform كله
                    else rot.Normalize();
                    SkeletonEdit.Place(SkeletonEdit.Add(all, name, parent, yftName),
                        new Vector3(added.Position[0], added.Position[1], added.Position[2]), rot);
                    any = true;
                }
                // Finish runs even when every addition was skipped, with the flag telling it
                // whether anything was added.
                SkeletonEdit.Finish(yft, skeleton!, all, any);
                // Reread after Finish so the offset and rotation lookups below also find the newly
                // added bones.
                bones = skeleton!.Bones.Items;
            }

            var moved = new Dictionary<int, Vector3>();   // عظام اللعبة: تبقى بأرقامها، بس نزيح موقعها
            // Seat offsets are kept apart because they never
            // shift the skinned mesh.
            var movedSeat = new Dictionary<int, Vector3>();
            foreach (var (name, val) in offsets)
            {
                var bone = bones.FirstOrDefault(b => string.Equals(b?.Name, name, StringComparison.OrdinalIgnoreCase));
                // Unknown bones and offsets without three values go to the skipped list instead of
                // failing the save.
                if (bone == null || val == null || val.Length != 3) { skippedList.Add(name); continue; }
                var world = new Vector3(val[0], val[1], val[2]);
                if (bone.Name.StartsWith("seat_", StringComparison.OrdinalIgnoreCase))
                    movedSeat[bone.Index] = world;   // أوفست المقعد يدخل بحساب الدوران
                else
                    moved[bone.Index] = world;
                Vector3 delta = world;
                if (bone.Parent is not null)
                    delta = Vector3.TransformNormal(world, Matrix.Invert(bone.Parent.AbsTransform));
                bone.Translation += delta;
                // AnimTranslation follows Translation so the pose built from it keeps the new
                // position.
                bone.AnimTranslation = bone.Translation;
            }

            // Absolute transforms must be rebuilt here, since the rotation pass reads AbsTransform
            // positions that include the new offsets.
            skeleton!.BuildTransformations();

            // الدوران يطبق بعد بناء المواضع.
            foreach (var (name, val) in rotations)
            {
                var bone = bones.FirstOrDefault(b => string.Equals(b?.Name, name, StringComparison.OrdinalIgnoreCase));
                if (bone == null || !bone.Name.StartsWith("seat_", StringComparison.OrdinalIgnoreCase)
                    || val is not { Length: 4 } || val.Any(v => !float.IsFinite(v))) { skippedList.Add(name); continue; }
                var quat = new Quaternion(val[0], val[1], val[2], val[3]);
                // Unlike added seats, a near-zero rotation here is skipped rather than replaced by
                // identity.
                if (quat.LengthSquared() < 1e-8f) { skippedList.Add(name); continue; }
                quat.Normalize();
                // الميل محسوب على موضع المقعد (بعد الأوفست).
                SkeletonEdit.Place(bone, bone.AbsTransform.TranslationVector, quat);
            }

            // Rebuilt again so the saved skeleton reflects the rotations placed above.
            skeleton!.BuildTransformations();
            // نقل موضع العظمة بدون أوزانها مايل الشبكة بعيد عنها — إزاحة الجلد:
            if (moved.Count > 0) MoveSkinned(yft, bones, moved);
            skipped = skippedList;
            return yft.Save();
        }
    }

    // تعديل الشبكة المغلفة: كل رأس يلحق بمجموع العظام اللي يشارك فيها حسب وزنه فيها
    private static void MoveSkinned(YftFile yft, Bone[] bones, Dictionary<int, Vector3> moved)
    {
        // المزاحة لكل عظمة = مجموع النقل للعظام اللي على طريقها للجذر (لأن النقل متجمع عبر الأبناء)
        var offsetByBone = new Vector3[bones.Length];
        // affected marks bones with a moved bone on their path to the root, so unaffected weights
        // are ignored cheaply.
        var affected = new bool[bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            // Walks from each bone up to the root, adding every moved offset on the way. If
            // chassis moved (0,0,0.1) and its child moved (0.2,0,0), the child's total is
            // (0.2,0,0.1).
            for (var b = bones[i]; b != null; b = b.Parent)
                if (moved.TryGetValue(b.Index, out var o)) { offsetByBone[i] += o; affected[i] = true; }
        }

        foreach (var slot in LiveryEngine.Analyze(yft).Slots)
        {
            // Only main slots whose model is skinned are changed.
            if (!slot.Main || slot.Model.HasSkin != 1) continue;
            var vd = LiveryEngine.VertexDataOf(slot.Geometry);
            var info = vd?.Info;
            if (vd?.Info is null || vd.VertexBytes is null || info is null) continue;
            if (!LiveryEngine.Has(info, VertexSemantics.Position)
                || !LiveryEngine.Has(info, VertexSemantics.BlendWeights)
                || !LiveryEngine.Has(info, VertexSemantics.BlendIndices)) continue;

            // Weight bytes are read at the offset of component 1, and only when the position
            // component is Float3 or Float4; other layouts skip the geometry.
            int weightsOffset = info.GetComponentType(0) switch
            {
                VertexComponentType.Float3 or VertexComponentType.Float4 => info.GetComponentOffset(1),
                _ => -1,
            };
            if (weightsOffset < 0) continue;
            int indicesOffset = info.GetComponentOffset(2);
            // BoneIds maps the geometry's local bone numbers to skeleton indices; without it the
            // local number is used as the skeleton index.
            var ids = slot.Geometry.BoneIds;
            var bytes = vd.VertexBytes;

            for (int v = 0; v < vd.VertexCount; v++)
            {
                int o = v * vd.VertexStride;
                var sum = Vector3.Zero;
                bool any = false;
                // Each vertex has four weight bytes and four index bytes; zero weights are
                // skipped.
                for (int k = 0; k < 4; k++)
                {
                    byte w = bytes[o + weightsOffset + k];
                    if (w == 0) continue;
                    int local = bytes[o + indicesOffset + k];
                    int boneIdx = (ids != null && local < ids.Length) ? ids[local] : local;
                    // Weights are scaled from 0–255 to 0–1. A weight of 128 on a bone moved
                    // (0,0.1,0) adds about (0,0.050,0); indices past the bone array are ignored.
                    if (boneIdx < bones.Length && affected[boneIdx]) { sum += offsetByBone[boneIdx] * (w / 255f); any = true; }
                }
                if (!any) continue;

                // Float4 positions keep their W value unchanged.
                if (info.GetComponentType(0) == VertexComponentType.Float3)
                    vd.SetVector3(v, 0, vd.GetVector3(v, 0) + sum);
                else
                {
                    var p = vd.GetVector4(v, 0);
                    vd.SetVector4(v, 0, new Vector4(p.X + sum.X, p.Y + sum.Y, p.Z + sum.Z, p.W));
                }
            }
        }
    }
}
