// Stand-in for the CodeWalker library (resource XML): not the real library, written from the calls that Belvonia Tools makes.
//
// One XML reader/writer pair for the resource object graph (fragments, drawables, textures,
// skeletons, bounds, clips). It serves both the fragment XML that XmlYft.GetYft reads and
// YftXml.GetXml writes, and the payload that YtdFile/YftFile/YddFile/YcdFile keep behind their
// RSC7 header (Rsc7.cs).
//
// The two uses differ only in a few places:
//  * payload (folder == null): texture pixels are embedded as base64 in <Data>, vertex and index
//    buffers are base64 of their raw bytes (<Data encoding="base64">), and members outside the
//    fragment-XML vocabulary are kept as well, so a saved file loads with every edit;
//  * export (a folder): textures are written to the folder as .dds through DDSIO and named by
//    <FileName>; vertices are text rows, one vertex a line, components separated by three spaces
//    and values by one; indices are text.
// The reader accepts both forms everywhere.
//
// Vertex text per component type: Float2/3/4 and Half2/4 as floats; Colour, UByte4 and RGBA8SNorm
// as their four raw bytes (0..255). A layout child may carry type="Float3" etc.; without it the
// GTAV1 defaults below apply.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using SharpDX;

namespace CodeWalker.GameFiles
{
    /// <summary>A bound kind the stand-in's BoundsType has no class for (Box, Disc, Sphere, …).</summary>
    internal sealed class BoundShape : Bounds
    {
        public string Kind { get; set; }
    }

    internal sealed class ResourceXml
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Component names by component index (VertexSemantics numbers).</summary>
        internal static readonly string[] Semantics =
        {
            "Position", "BlendWeights", "BlendIndices", "Normal", "Colour0", "Colour1",
            "TexCoord0", "TexCoord1", "TexCoord2", "TexCoord3", "TexCoord4", "TexCoord5", "TexCoord6", "TexCoord7",
            "Tangent", "Binormal",
        };

        /// <summary>Component types of the GTAV1 layout, used when a layout child names none.</summary>
        internal static VertexComponentType DefaultType(int c) => c switch
        {
            0 => VertexComponentType.Float3,
            1 => VertexComponentType.Colour,
            2 => VertexComponentType.UByte4,
            3 => VertexComponentType.Float3,
            4 or 5 => VertexComponentType.Colour,
            14 or 15 => VertexComponentType.Float4,
            _ => VertexComponentType.Float2,
        };

        internal static int SizeOf(VertexComponentType t) => VertexComponentTypes.GetSizeInBytes(t);

        private static bool IsFloat(VertexComponentType t) => t.ToString().StartsWith("Float", StringComparison.Ordinal);

        private static bool IsHalf(VertexComponentType t) => t.ToString().StartsWith("Half", StringComparison.Ordinal);

        internal static VertexComponentType TypeOf(VertexDeclaration d, int c) => d.GetComponentType(c);

        internal static int OffsetOf(VertexDeclaration d, int c) => d.GetComponentOffset(c);

        internal static int StrideOf(VertexDeclaration d) => d.GetComponentOffset(16);

        private readonly string folder;
        private ShaderFX[] bodyShaders;
        private bool Payload => folder == null;

        /// <summary>Bytes of pixels, vertices and indices written, for the graphics page flags.</summary>
        public long GraphicsBytes;

        public ResourceXml(string folder) { this.folder = folder; }

        #region value helpers

        internal static string F(float v) => v.ToString("R", Inv);

        private static float PF(string s) =>
            float.TryParse(s?.Trim(), NumberStyles.Float, Inv, out var v) ? v : 0f;

        private static XElement Val(string name, object v) =>
            new XElement(name, new XAttribute("value", Convert.ToString(v, Inv)));

        private static XElement V3(string name, Vector3 v) =>
            new XElement(name, new XAttribute("x", F(v.X)), new XAttribute("y", F(v.Y)), new XAttribute("z", F(v.Z)));

        private static XElement V4(string name, Vector4 v) =>
            new XElement(name, new XAttribute("x", F(v.X)), new XAttribute("y", F(v.Y)), new XAttribute("z", F(v.Z)), new XAttribute("w", F(v.W)));

        private static XElement Q(string name, Quaternion v) =>
            new XElement(name, new XAttribute("x", F(v.X)), new XAttribute("y", F(v.Y)), new XAttribute("z", F(v.Z)), new XAttribute("w", F(v.W)));

        private static XElement M(string name, Matrix m)
        {
            var a = m.ToArray();
            var text = new StringBuilder("\n");
            for (int r = 0; r < 4; r++)
                text.Append(string.Join(" ", a.Skip(r * 4).Take(4).Select(F))).Append('\n');
            return new XElement(name, text.ToString());
        }

        private static string Attr(XElement e, string a) => e?.Attribute(a)?.Value;

        private static string ValueOf(XElement parent, string name) => Attr(parent?.Element(name), "value");

        private static int I(XElement parent, string name, int fallback = 0)
        {
            var s = ValueOf(parent, name);
            if (s == null) return fallback;
            if (int.TryParse(s, NumberStyles.Integer, Inv, out var v)) return v;
            if (long.TryParse(s, NumberStyles.Integer, Inv, out var l)) return unchecked((int)l);
            return (int)PF(s);
        }

        private static uint U(XElement parent, string name, uint fallback = 0)
        {
            var s = ValueOf(parent, name);
            if (s == null) return fallback;
            if (uint.TryParse(s, NumberStyles.Integer, Inv, out var v)) return v;
            if (long.TryParse(s, NumberStyles.Integer, Inv, out var l)) return unchecked((uint)l);
            return (uint)PF(s);
        }

        private static float Fl(XElement parent, string name, float fallback = 0f)
        {
            var s = ValueOf(parent, name);
            return s == null ? fallback : PF(s);
        }

        private static Vector3 RV3(XElement e) =>
            e == null ? Vector3.Zero : new Vector3(PF(Attr(e, "x")), PF(Attr(e, "y")), PF(Attr(e, "z")));

        private static Vector4 RV4(XElement e) =>
            e == null ? Vector4.Zero : new Vector4(PF(Attr(e, "x")), PF(Attr(e, "y")), PF(Attr(e, "z")), PF(Attr(e, "w")));

        private static Quaternion RQ(XElement e) =>
            e == null ? Quaternion.Identity : new Quaternion(PF(Attr(e, "x")), PF(Attr(e, "y")), PF(Attr(e, "z")), PF(Attr(e, "w") ?? "1"));

        private static float[] Numbers(string text) =>
            (text ?? "").Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(PF).ToArray();

        /// <summary>Matrix text: rows of four (or three) numbers, row-major like SharpDX's M11..M44.</summary>
        private static Matrix RM(XElement e)
        {
            if (e == null) return Matrix.Identity;
            var rows = e.Value.Split('\n').Select(r => Numbers(r)).Where(r => r.Length > 0).ToList();
            var m = Matrix.Identity;
            for (int r = 0; r < Math.Min(4, rows.Count); r++)
                for (int c = 0; c < Math.Min(4, rows[r].Length); c++)
                    m[r, c] = rows[r][c];
            return m;
        }

        /// <summary>Names as the XML spelled them, by the hash of their lower-case form.</summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<uint, string> Spelled = new();

        private static uint NameHash(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            if (name.StartsWith("hash_", StringComparison.OrdinalIgnoreCase) &&
                uint.TryParse(name.Substring(5), NumberStyles.HexNumber, Inv, out var h)) return h;
            JenkIndex.Ensure(name);
            var hash = JenkHash.GenHash(name.ToLowerInvariant());
            Spelled.TryAdd(hash, name);
            return hash;
        }

        private static string HashName(uint hash)
        {
            if (Spelled.TryGetValue(hash, out var spelled)) return spelled;
            var name = JenkIndex.TryGetString(hash);
            return string.IsNullOrEmpty(name) ? "hash_" + hash.ToString("X8") : name;
        }

        private static TEnum En<TEnum>(string text, TEnum fallback) where TEnum : struct, Enum
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            ulong bits = 0;
            bool any = false;
            foreach (var part in text.Split(new[] { ',', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Enum.TryParse<TEnum>(part.Trim(), true, out var v)) { bits |= Convert.ToUInt64(v, Inv); any = true; }
                else if (part.Trim().Equals("NONE", StringComparison.OrdinalIgnoreCase)) any = true;
            }
            return any ? (TEnum)Enum.ToObject(typeof(TEnum), bits) : fallback;
        }

        #endregion

        #region generic members (for the parts outside the fragment-XML vocabulary)

        private static bool Simple(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(MetaHash);

        private static string Format(object v) => v switch
        {
            float f => F(f),
            double d => d.ToString("R", Inv),
            MetaHash h => ((uint)h).ToString(Inv),
            Enum e => Convert.ToUInt64(e, Inv).ToString(Inv),
            _ => Convert.ToString(v, Inv),
        };

        private static object Parse(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t == typeof(MetaHash)) return (MetaHash)uint.Parse(s, Inv);
            if (t.IsEnum) return Enum.ToObject(t, ulong.Parse(s, Inv));
            if (t == typeof(bool)) return bool.Parse(s);
            return Convert.ChangeType(s, t, Inv);
        }

        /// <summary>Links back into the object graph, which the typed writers own; the generic one skips them.</summary>
        private static bool Graph(Type t)
        {
            var e = t.IsArray ? t.GetElementType() : t;
            return typeof(Bounds).IsAssignableFrom(e) || typeof(BoundPolygon).IsAssignableFrom(e) || typeof(DrawableBase).IsAssignableFrom(e)
                || typeof(ShaderFX).IsAssignableFrom(e) || typeof(Skeleton).IsAssignableFrom(e) || typeof(Bone).IsAssignableFrom(e);
        }

        private static IEnumerable<(string Name, Type Type, Func<object, object> Get, Action<object, object> Set)> Members(Type t)
        {
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.GetSetMethod() != null)
                    yield return (p.Name, p.PropertyType, p.GetValue, p.SetValue);
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (!f.IsInitOnly)
                    yield return (f.Name, f.FieldType, f.GetValue, f.SetValue);
        }

        /// <summary>Writes every public settable member of an object tree (no cycles expected).</summary>
        internal static XElement Generic(string name, Type declared, object value, int depth = 0)
        {
            var e = new XElement(name);
            if (value == null) return e.Also(x => x.Add(new XAttribute("null", 1)));
            if (depth > 12) return e;
            var t = value.GetType();
            if (t != declared && !Simple(t)) e.Add(new XAttribute("class", t.FullName));
            if (Simple(t)) e.Add(new XAttribute("value", Format(value)));
            else if (value is byte[] bytes) e.Value = Convert.ToBase64String(bytes);
            else if (value is Vector2 v2) { e.Add(new XAttribute("x", F(v2.X)), new XAttribute("y", F(v2.Y))); }
            else if (value is Vector3 v3) e = V3(name, v3);
            else if (value is Vector4 v4) e = V4(name, v4);
            else if (value is Quaternion q) e = Q(name, q);
            else if (value is Matrix m) e = M(name, m);
            else if (value is Color c) e.Add(new XAttribute("value", unchecked((uint)c.ToRgba()).ToString(Inv)));
            else if (value is SharpDX.Half h) e.Add(new XAttribute("value", F((float)h)));
            else if (value is IList list)
            {
                var item = t.IsArray ? t.GetElementType() : t.IsGenericType ? t.GetGenericArguments()[0] : typeof(object);
                foreach (var x in list) e.Add(Generic("Item", item, x, depth + 1));
            }
            else
            {
                foreach (var (n, mt, get, _) in Members(t))
                {
                    if (Graph(mt)) continue;
                    var v = get(value);
                    if (v != null) e.Add(Generic(n, mt, v, depth + 1));
                }
            }
            return e;
        }

        internal static object ReadGeneric(XElement e, Type declared)
        {
            if (e == null || Attr(e, "null") != null) return null;
            var cls = Attr(e, "class");
            var t = cls != null ? typeof(ResourceXml).Assembly.GetType(cls) ?? declared : declared;
            if (Simple(t)) return Attr(e, "value") is { } s ? Parse(s, t) : null;
            if (t == typeof(byte[])) return Convert.FromBase64String(e.Value.Trim());
            if (t == typeof(Vector2)) return new Vector2(PF(Attr(e, "x")), PF(Attr(e, "y")));
            if (t == typeof(Vector3)) return RV3(e);
            if (t == typeof(Vector4)) return RV4(e);
            if (t == typeof(Quaternion)) return RQ(e);
            if (t == typeof(Matrix)) return RM(e);
            if (t == typeof(Color)) return new Color(uint.Parse(Attr(e, "value") ?? "0", Inv));
            if (t == typeof(SharpDX.Half)) return new SharpDX.Half(PF(Attr(e, "value")));
            if (t.IsArray)
            {
                var et = t.GetElementType();
                var items = e.Elements("Item").Select(x => ReadGeneric(x, et)).ToList();
                var array = Array.CreateInstance(et, items.Count);
                for (int i = 0; i < items.Count; i++) if (items[i] != null) array.SetValue(items[i], i);
                return array;
            }
            if (typeof(IList).IsAssignableFrom(t) && t.IsGenericType)
            {
                var et = t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(t);
                foreach (var x in e.Elements("Item")) list.Add(ReadGeneric(x, et));
                return list;
            }
            if (t.IsAbstract || t.IsInterface) return null;
            var o = Activator.CreateInstance(t, true);
            FillGeneric(e, o);
            return o;
        }

        /// <summary>Reads members written by Generic into an existing object (boxed for structs).</summary>
        internal static void FillGeneric(XElement e, object o, params string[] skip)
        {
            foreach (var (n, mt, _, set) in Members(o.GetType()))
            {
                if (skip.Contains(n)) continue;
                var x = e.Element(n);
                if (x == null) continue;
                try { set(o, ReadGeneric(x, mt)); }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException) { }
            }
        }

        private static void AddExtras(XElement e, object o, params string[] skip)
        {
            var extra = new XElement("Extra");
            foreach (var (n, mt, get, _) in Members(o.GetType()))
            {
                if (skip.Contains(n) || Graph(mt)) continue;
                var v = get(o);
                if (v != null) extra.Add(Generic(n, mt, v));
            }
            if (extra.HasElements) e.Add(extra);
        }

        private static void ReadExtras(XElement e, object o, params string[] skip)
        {
            if (e.Element("Extra") is { } extra) FillGeneric(extra, o, skip);
        }

        #endregion

        #region textures

        public XElement TextureDict(string name, TextureDictionary dict)
        {
            var e = new XElement(name);
            foreach (var t in dict?.Textures?.data_items ?? Array.Empty<Texture>())
                if (t != null) e.Add(TextureItem(t));
            return e;
        }

        public XElement TextureItem(Texture t)
        {
            var e = new XElement("Item",
                new XElement("Name", t.Name ?? ""),
                Val("NameHash", t.NameHash),
                Val("Unknown_4h", t.Unknown_4h),
                Val("Unknown_30h", t.Unknown_30h),
                Val("Unknown_32h", t.Unknown_32h),
                Val("Width", t.Width),
                Val("Height", t.Height),
                Val("Depth", t.Depth),
                Val("MipLevels", t.Levels),
                Val("Stride", t.Stride),
                new XElement("Format", t.Format.ToString()),
                new XElement("Usage", t.Usage.ToString()),
                Val("UsageData", t.UsageData),
                Val("ExtraFlags", t.ExtraFlags));
            var pixels = t.Data?.FullData;
            GraphicsBytes += pixels?.Length ?? 0;
            if (pixels == null) return e;
            if (!Payload)
            {
                // Written beside the XML as a .dds, the way an exported model carries its textures.
                try
                {
                    var dds = Utils.DDSIO.GetDDSFile(t);
                    if (dds != null)
                    {
                        var file = SafeFileName(t.Name) + ".dds";
                        File.WriteAllBytes(Path.Combine(folder, file), dds);
                        e.Add(new XElement("FileName", file));
                        return e;
                    }
                }
                catch (Exception) { }
            }
            // When DDSIO gives no .dds, or when writing the payload, the pixels go into the XML as
            // base64 under Data. The XML the CodeWalker library writes names each texture's .dds
            // in FileName and carries no pixel data.
            e.Add(new XElement("Data", Convert.ToBase64String(pixels)));
            return e;
        }

        private static string SafeFileName(string name)
        {
            var s = string.IsNullOrWhiteSpace(name) ? "texture" : name;
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }

        public TextureDictionary ReadTextureDict(XElement e)
        {
            if (e == null) return null;
            var list = new List<Texture>();
            foreach (var item in e.Elements("Item"))
                if (ReadTexture(item) is { } t) list.Add(t);
            return new TextureDictionary
            {
                Textures = new ResourcePointerArray64<Texture> { data_items = list.ToArray() },
                TextureNameHashes = new ResourceSimpleList64<uint> { data_items = list.Select(t => t.NameHash).ToArray() },
            };
        }

        public Texture ReadTexture(XElement e)
        {
            var name = e.Element("Name")?.Value ?? "";
            Texture t = null;
            if (e.Element("Data") is { } data)
            {
                t = new Texture { Data = new TextureData { FullData = Convert.FromBase64String(data.Value.Trim()) } };
            }
            else if (e.Element("FileName")?.Value is { } file && !string.IsNullOrEmpty(folder))
            {
                // A texture whose file is missing or unreadable is left out.
                var path = Path.Combine(folder, file);
                if (!File.Exists(path)) return null;
                try { t = Utils.DDSIO.GetTexture(File.ReadAllBytes(path)); }
                catch (Exception) { return null; }
                if (t == null) return null;
            }
            else if (e.Element("FileName") != null) return null;
            else t = new Texture();
            bool fromFile = e.Element("Data") == null && e.Element("FileName") != null;
            t.Name = name;
            t.NameHash = e.Element("NameHash") != null ? U(e, "NameHash") : JenkHash.GenHash(name.ToLowerInvariant());
            JenkIndex.Ensure(name);
            t.Unknown_4h = U(e, "Unknown_4h", 1);
            t.Unknown_30h = (ushort)U(e, "Unknown_30h", 1);
            t.Unknown_32h = (ushort)U(e, "Unknown_32h", 0);
            if (!fromFile || e.Element("Width") != null && t.Width == 0)
            {
                t.Width = (ushort)U(e, "Width");
                t.Height = (ushort)U(e, "Height");
                t.Depth = (ushort)U(e, "Depth", 1);
                t.Levels = (byte)U(e, "MipLevels", 1);
                t.Stride = (ushort)U(e, "Stride");
                t.Format = En(e.Element("Format")?.Value, t.Format);
            }
            t.Usage = En(e.Element("Usage")?.Value, t.Usage);
            t.UsageData = (ushort)U(e, "UsageData", t.UsageData);
            t.ExtraFlags = U(e, "ExtraFlags", t.ExtraFlags);
            return t;
        }

        #endregion

        #region fragment

        public XElement Fragment(FragType f)
        {
            var e = new XElement("Fragment", new XElement("Name", f.Name ?? ""));
            if (f.Drawable != null) e.Add(V3("BoundingSphereCenter", f.Drawable.BoundingCenter));
            e.Add(Val("BoundingSphereRadius", F(f.BoundingSphereRadius)));
            if (f.Drawable != null) e.Add(Drawable("Drawable", f.Drawable));
            if (f.BoneTransforms is { } bt)
            {
                var x = new XElement("BoneTransforms", new XAttribute("unk", 1),
                    new XAttribute("count1", bt.ItemCount1), new XAttribute("count2", bt.ItemCount2));
                foreach (var m in bt.Items ?? Array.Empty<Matrix3_s>())
                {
                    var v = m.Values;
                    var text = new StringBuilder("\n");
                    for (int r = 0; r < 3; r++) text.Append(string.Join(" ", Enumerable.Range(0, 4).Select(c => F(v[r * 4 + c])))).Append('\n');
                    x.Add(new XElement("Item", text.ToString()));
                }
                e.Add(x);
            }
            if (f.DrawableArray?.data_items is { } array)
                e.Add(new XElement("DrawableArray", array.Select(d => d == null ? new XElement("Item", new XAttribute("null", 1)) : Drawable("Item", d))));
            if (f.PhysicsLODGroup is { } g)
            {
                var p = new XElement("Physics");
                if (g.PhysicsLOD1 != null) p.Add(Lod("LOD1", g.PhysicsLOD1));
                if (g.PhysicsLOD2 != null) p.Add(Lod("LOD2", g.PhysicsLOD2));
                if (g.PhysicsLOD3 != null) p.Add(Lod("LOD3", g.PhysicsLOD3));
                e.Add(p);
            }
            if (f.VehicleGlassWindows is { } w)
                e.Add(Generic("VehicleGlassWindows", typeof(FragVehicleGlassWindows), w));
            return e;
        }

        public FragType ReadFragment(XElement e)
        {
            var f = new FragType
            {
                Name = e.Element("Name")?.Value ?? "",
                BoundingSphereRadius = Fl(e, "BoundingSphereRadius"),
            };
            if (e.Element("Drawable") is { } d) f.Drawable = ReadDrawable<FragDrawable>(d);
            // Child drawables without a shader group of their own draw with the body's shaders.
            bodyShaders = f.Drawable?.ShaderGroup?.Shaders?.data_items;
            if (e.Element("BoneTransforms") is { } bt)
            {
                var items = bt.Elements("Item").Select(i =>
                {
                    var n = Numbers(i.Value);
                    var v = new float[12];
                    Array.Copy(n, v, Math.Min(12, n.Length));
                    return new Matrix3_s(v);
                }).ToArray();
                f.BoneTransforms = new FragBoneTransforms
                {
                    Items = items,
                    ItemCount1 = (byte)(Attr(bt, "count1") is { } c1 ? int.Parse(c1, Inv) : items.Length),
                    ItemCount2 = (byte)(Attr(bt, "count2") is { } c2 ? int.Parse(c2, Inv) : items.Length),
                };
            }
            if (e.Element("DrawableArray") is { } da)
                f.DrawableArray = new ResourcePointerArray64<FragDrawable>
                {
                    data_items = da.Elements("Item").Select(i => Attr(i, "null") != null ? null : ReadDrawable<FragDrawable>(i)).ToArray(),
                };
            if (e.Element("Physics") is { } p)
            {
                f.PhysicsLODGroup = new FragPhysicsLODGroup
                {
                    PhysicsLOD1 = p.Element("LOD1") is { } l1 ? ReadLod(l1) : null,
                    PhysicsLOD2 = p.Element("LOD2") is { } l2 ? ReadLod(l2) : null,
                    PhysicsLOD3 = p.Element("LOD3") is { } l3 ? ReadLod(l3) : null,
                };
            }
            if (e.Element("VehicleGlassWindows") is { } w)
            {
                f.VehicleGlassWindows = (FragVehicleGlassWindows)ReadGeneric(w, typeof(FragVehicleGlassWindows));
                f.VehicleGlassWindows.BuildOffsets();
            }
            return f;
        }

        private XElement Lod(string name, FragPhysicsLOD lod)
        {
            var e = new XElement(name);
            if (lod.Archetype1 != null || lod.Bound != null)
            {
                var a = new XElement("Archetype", new XElement("Name", lod.Archetype1?.Name ?? ""));
                if (lod.Archetype1 == null) a.Add(new XAttribute("null", 1));
                if (lod.Bound != null) a.Add(Bound("Bounds", lod.Bound));
                e.Add(a);
            }
            if (lod.Archetype2 != null)
                e.Add(new XElement("Archetype2", new XElement("Name", lod.Archetype2.Name ?? "")));
            if (lod.FragTransforms is { } ft)
                e.Add(new XElement("Transforms", (ft.Matrices ?? Array.Empty<Matrix>()).Select(m => M("Item", m))));
            if (lod.Groups?.data_items is { } groups)
                e.Add(new XElement("Groups", groups.Select(g => g == null ? new XElement("Item", new XAttribute("null", 1))
                    : new XElement("Item", new XElement("Name", g.Name.ToString()), Val("ParentIndex", g.ParentIndex)))));
            if (lod.Children?.data_items is { } children)
            {
                var x = new XElement("Children");
                foreach (var c in children)
                {
                    if (c == null) { x.Add(new XElement("Item", new XAttribute("null", 1))); continue; }
                    var item = new XElement("Item", Val("BoneTag", c.BoneTag));
                    if (c.Drawable1 != null) item.Add(Drawable("Drawable", c.Drawable1));
                    if (c.Drawable2 != null) item.Add(Drawable("Drawable2", c.Drawable2));
                    AddExtras(item, c, nameof(c.BoneTag), nameof(c.Drawable1), nameof(c.Drawable2));
                    x.Add(item);
                }
                e.Add(x);
            }
            return e;
        }

        private FragPhysicsLOD ReadLod(XElement e)
        {
            var lod = new FragPhysicsLOD();
            var a1 = e.Element("Archetype");
            var a2 = e.Element("Archetype2");
            if (a1 != null && Attr(a1, "null") == null) lod.Archetype1 = new FragPhysArchetype { Name = a1.Element("Name")?.Value ?? "" };
            if (a2 != null) lod.Archetype2 = new FragPhysArchetype { Name = a2.Element("Name")?.Value ?? "" };
            var bounds = a1?.Element("Bounds") ?? a2?.Element("Bounds");
            if (bounds != null) lod.Bound = ReadBound(bounds);
            if (e.Element("Transforms") is { } t)
                lod.FragTransforms = new FragPhysArchetypeTransforms { Matrices = t.Elements("Item").Select(RM).ToArray() };
            if (e.Element("Groups") is { } g)
                lod.Groups = new ResourcePointerArray64<FragPhysTypeGroup>
                {
                    data_items = g.Elements("Item").Select(i => Attr(i, "null") != null ? null : new FragPhysTypeGroup
                    {
                        Name = new FragPhysNameStruct_s(i.Element("Name")?.Value ?? ""),
                        ParentIndex = (byte)I(i, "ParentIndex", 255),
                    }).ToArray(),
                };
            if (e.Element("Children") is { } c)
                lod.Children = new ResourcePointerArray64<FragPhysTypeChild>
                {
                    data_items = c.Elements("Item").Select(i =>
                    {
                        if (Attr(i, "null") != null) return null;
                        var child = new FragPhysTypeChild
                        {
                            BoneTag = (ushort)I(i, "BoneTag"),
                            Drawable1 = i.Element("Drawable") is { } d1 ? ReadDrawable<FragDrawable>(d1) : null,
                            Drawable2 = i.Element("Drawable2") is { } d2 ? ReadDrawable<FragDrawable>(d2) : null,
                        };
                        ReadExtras(i, child, nameof(child.BoneTag), nameof(child.Drawable1), nameof(child.Drawable2));
                        return child;
                    }).ToArray(),
                };
            return lod;
        }

        #endregion

        #region drawables

        /// <summary>The drawables of a &lt;DrawableDictionary&gt;, one per Item.</summary>
        public static Drawable[] ReadDrawableDictionary(XElement root, string folder)
        {
            var reader = new ResourceXml(folder);
            return root.Elements("Item").Select(i => Attr(i, "null") != null ? null : reader.ReadDrawable<Drawable>(i)).ToArray();
        }

        public XElement Drawable(string name, DrawableBase d)
        {
            var e = new XElement(name,
                V3("BoundingSphereCenter", d.BoundingCenter),
                Val("BoundingSphereRadius", F(d.BoundingSphereRadius)),
                V3("BoundingBoxMin", d.BoundingBoxMin),
                V3("BoundingBoxMax", d.BoundingBoxMax));
            if (d.ShaderGroup is { } sg) e.Add(ShaderGroup(sg));
            if (d.Skeleton is { } sk) e.Add(Skeleton(sk));
            if (d.Joints is { } j) e.Add(Generic("Joints", typeof(Joints), j));
            var models = d.DrawableModels;
            if (models != null)
            {
                if (models.High != null) e.Add(Models("DrawableModelsHigh", models.High, d.ShaderGroup));
                if (models.Med != null) e.Add(Models("DrawableModelsMedium", models.Med, d.ShaderGroup));
                if (models.Low != null) e.Add(Models("DrawableModelsLow", models.Low, d.ShaderGroup));
                if (models.VLow != null) e.Add(Models("DrawableModelsVeryLow", models.VLow, d.ShaderGroup));
            }
            return e;
        }

        public T ReadDrawable<T>(XElement e) where T : DrawableBase, new()
        {
            var d = new T
            {
                BoundingCenter = RV3(e.Element("BoundingSphereCenter")),
                BoundingSphereRadius = Fl(e, "BoundingSphereRadius"),
                BoundingBoxMin = RV3(e.Element("BoundingBoxMin")),
                BoundingBoxMax = RV3(e.Element("BoundingBoxMax")),
            };
            if (e.Element("ShaderGroup") is { } sg) d.ShaderGroup = ReadShaderGroup(sg);
            if (e.Element("Skeleton") is { } sk) d.Skeleton = ReadSkeleton(sk);
            if (e.Element("Joints") is { } j) d.Joints = (Joints)ReadGeneric(j, typeof(Joints));
            var high = e.Element("DrawableModelsHigh");
            var med = e.Element("DrawableModelsMedium");
            var low = e.Element("DrawableModelsLow");
            var vlow = e.Element("DrawableModelsVeryLow");
            if (high != null || med != null || low != null || vlow != null)
            {
                var shaders = d.ShaderGroup?.Shaders?.data_items ?? bodyShaders;
                d.DrawableModels = new DrawableModelsBlock
                {
                    High = high == null ? null : ReadModels(high, shaders),
                    Med = med == null ? null : ReadModels(med, shaders),
                    Low = low == null ? null : ReadModels(low, shaders),
                    VLow = vlow == null ? null : ReadModels(vlow, shaders),
                };
            }
            return d;
        }

        private XElement ShaderGroup(ShaderGroup sg)
        {
            var e = new XElement("ShaderGroup");
            if (sg.TextureDictionary != null) e.Add(TextureDict("TextureDictionary", sg.TextureDictionary));
            var shaders = new XElement("Shaders");
            foreach (var s in sg.Shaders?.data_items ?? Array.Empty<ShaderFX>())
                shaders.Add(s == null ? new XElement("Item", new XAttribute("null", 1)) : Shader(s, sg.TextureDictionary));
            e.Add(shaders);
            return e;
        }

        private ShaderGroup ReadShaderGroup(XElement e)
        {
            var sg = new ShaderGroup();
            if (e.Element("TextureDictionary") is { } td) sg.TextureDictionary = ReadTextureDict(td);
            var textures = sg.TextureDictionary?.Textures?.data_items ?? Array.Empty<Texture>();
            sg.Shaders = new ResourcePointerArray64<ShaderFX>
            {
                data_items = (e.Element("Shaders")?.Elements("Item") ?? Enumerable.Empty<XElement>())
                    .Select(s => Attr(s, "null") != null ? null : ReadShader(s, textures)).ToArray(),
            };
            return sg;
        }

        private XElement Shader(ShaderFX s, TextureDictionary own)
        {
            var e = new XElement("Item",
                new XElement("Name", HashName((uint)s.Name)),
                new XElement("FileName", HashName((uint)s.FileName)),
                Val("RenderBucket", s.RenderBucket));
            if (Payload)
                e.Add(Val("ParameterCount", s.ParameterCount), Val("ParameterSize", s.ParameterSize),
                    Val("ParameterDataSize", s.ParameterDataSize), Val("TextureParametersCount", s.TextureParametersCount));
            var list = new XElement("Parameters");
            var parameters = s.ParametersList?.Parameters ?? Array.Empty<ShaderParameter>();
            var hashes = s.ParametersList?.Hashes ?? Array.Empty<MetaName>();
            if (s.ParametersList != null && Payload) list.Add(new XAttribute("count", s.ParametersList.Count));
            var ownTextures = own?.Textures?.data_items ?? Array.Empty<Texture>();
            for (int i = 0; i < parameters.Length; i++)
            {
                var p = parameters[i];
                if (p == null) continue;
                var item = new XElement("Item", new XAttribute("name", i < hashes.Length ? HashName((uint)hashes[i]) : "hash_00000000"));
                if (p.DataType == 0)
                {
                    item.Add(new XAttribute("type", "Texture"));
                    if (p.Data is TextureBase tb)
                    {
                        item.Add(new XElement("Name", tb.Name ?? ""));
                        if (Payload)
                        {
                            item.Add(new XAttribute("hash", tb.NameHash), new XAttribute("u4", tb.Unknown_4h),
                                new XAttribute("u30", tb.Unknown_30h), new XAttribute("u32", tb.Unknown_32h));
                            // A texture object that the drawable's own dictionary doesn't hold keeps its pixels here.
                            if (tb is Texture tx && !ownTextures.Contains(tx)) item.Add(TextureItem(tx).Also(x => x.Name = "Texture"));
                        }
                    }
                }
                else if (p.Data is Vector4[] array)
                {
                    item.Add(new XAttribute("type", "Array"));
                    foreach (var v in array) item.Add(V4("Value", v));
                }
                else
                {
                    var v = p.Data is Vector4 v4 ? v4 : Vector4.Zero;
                    item.Add(new XAttribute("type", "Vector"), new XAttribute("x", F(v.X)), new XAttribute("y", F(v.Y)),
                        new XAttribute("z", F(v.Z)), new XAttribute("w", F(v.W)));
                }
                if (Payload) item.Add(new XAttribute("dataType", p.DataType), new XAttribute("u1", p.Unknown_1h));
                list.Add(item);
            }
            e.Add(list);
            return e;
        }

        private ShaderFX ReadShader(XElement e, Texture[] textures)
        {
            var name = e.Element("Name")?.Value?.Trim() ?? "";
            var file = e.Element("FileName")?.Value?.Trim() ?? (name + ".sps");
            var s = new ShaderFX
            {
                Name = NameHash(name),
                FileName = NameHash(file),
                RenderBucket = (byte)I(e, "RenderBucket"),
            };
            var parameters = new List<ShaderParameter>();
            var hashes = new List<MetaName>();
            var list = e.Element("Parameters");
            foreach (var item in list?.Elements("Item") ?? Enumerable.Empty<XElement>())
            {
                var type = Attr(item, "type") ?? "Vector";
                var p = new ShaderParameter();
                if (type == "Texture")
                {
                    p.DataType = 0;
                    if (item.Element("Name")?.Value?.Trim() is { Length: > 0 } texture)
                    {
                        var own = textures.FirstOrDefault(t => t != null && string.Equals(t.Name, texture, StringComparison.OrdinalIgnoreCase));
                        if (own != null) p.Data = own;
                        else
                        {
                            TextureBase tb = item.Element("Texture") is { } embedded ? ReadTexture(embedded) : null;
                            tb ??= new TextureBase();
                            JenkIndex.Ensure(texture);
                            tb.Name = texture;
                            tb.NameHash = Attr(item, "hash") is { } h ? uint.Parse(h, Inv) : JenkHash.GenHash(texture.ToLowerInvariant());
                            tb.Unknown_4h = Attr(item, "u4") is { } u4 ? uint.Parse(u4, Inv) : 1;
                            tb.Unknown_30h = Attr(item, "u30") is { } u30 ? ushort.Parse(u30, Inv) : (ushort)1;
                            tb.Unknown_32h = Attr(item, "u32") is { } u32 ? ushort.Parse(u32, Inv) : (ushort)2;
                            p.Data = tb;
                        }
                    }
                }
                else if (type == "Array")
                {
                    var values = item.Elements("Value").Select(RV4).ToArray();
                    p.DataType = (byte)values.Length;
                    p.Data = values;
                }
                else
                {
                    p.DataType = 1;
                    p.Data = RV4(item);
                }
                if (Attr(item, "dataType") is { } dt) p.DataType = byte.Parse(dt, Inv);
                if (Attr(item, "u1") is { } u1) p.Unknown_1h = byte.Parse(u1, Inv);
                parameters.Add(p);
                hashes.Add((MetaName)NameHash(Attr(item, "name") ?? ""));
            }
            // Without stored register numbers: textures take their position plus two, the others
            // count from 160 backwards from the last one, each advancing by its DataType.
            if (!parameters.Any(p => p.Unknown_1h != 0))
            {
                for (int i = 0; i < parameters.Count; i++)
                    if (parameters[i].DataType == 0) parameters[i].Unknown_1h = (byte)(i + 2);
                int index = 160;
                for (int i = parameters.Count - 1; i >= 0; i--)
                {
                    if (parameters[i].DataType == 0) continue;
                    parameters[i].Unknown_1h = (byte)index;
                    index += parameters[i].DataType;
                }
            }
            var block = new ShaderParametersBlock
            {
                Owner = s,
                Parameters = parameters.ToArray(),
                Hashes = hashes.ToArray(),
                Count = Attr(list, "count") is { } n ? int.Parse(n, Inv) : parameters.Count,
            };
            s.ParametersList = block;
            s.ParameterCount = (byte)(e.Element("ParameterCount") != null ? I(e, "ParameterCount") : parameters.Count);
            s.TextureParametersCount = (byte)(e.Element("TextureParametersCount") != null ? I(e, "TextureParametersCount") : parameters.Count(p => p.DataType == 0));
            if (e.Element("ParameterSize") != null)
            {
                s.ParameterSize = (ushort)I(e, "ParameterSize");
                s.ParameterDataSize = (ushort)I(e, "ParameterDataSize");
            }
            else
            {
                s.ParameterSize = block.ParametersSize;
                s.ParameterDataSize = block.ParametersDataSize;
            }
            return s;
        }

        #endregion

        #region skeleton

        private XElement Skeleton(Skeleton sk)
        {
            var e = new XElement("Skeleton");
            var bones = new XElement("Bones");
            foreach (var b in sk.Bones?.Items ?? Array.Empty<Bone>())
            {
                if (b == null) { bones.Add(new XElement("Item", new XAttribute("null", 1))); continue; }
                var item = new XElement("Item",
                    new XElement("Name", b.Name ?? ""),
                    Val("Tag", b.Tag),
                    Val("Index", b.Index),
                    Val("ParentIndex", b.ParentIndex),
                    Val("SiblingIndex", b.NextSiblingIndex),
                    new XElement("Flags", FlagsText(b.Flags)),
                    V3("Translation", b.Translation),
                    Q("Rotation", b.Rotation),
                    V3("Scale", b.Scale),
                    V4("TransformUnk", b.TransformUnk));
                if (Payload)
                    item.Add(Val("Index2", b.Index2), V3("AnimTranslation", b.AnimTranslation), Q("AnimRotation", b.AnimRotation),
                        V3("AnimScale", b.AnimScale), M("AnimTransform", b.AnimTransform), M("AbsTransform", b.AbsTransform));
                bones.Add(item);
            }
            e.Add(bones);
            if (Payload && sk.BoneTags?.data_items is { } tags)
            {
                var x = new XElement("BoneTags", new XAttribute("count", tags.Length));
                for (int slot = 0; slot < tags.Length; slot++)
                    for (var t = tags[slot]; t != null; t = t.Next)
                        x.Add(new XElement("Item", new XAttribute("slot", slot), new XAttribute("tag", t.BoneTag), new XAttribute("index", t.BoneIndex)));
                e.Add(x);
            }
            return e;
        }

        private static string FlagsText(EBoneFlags flags)
        {
            if (flags == 0) return "None";
            var names = new List<string>();
            ulong rest = (ulong)flags;
            foreach (EBoneFlags f in Enum.GetValues(typeof(EBoneFlags)))
                if ((ulong)f != 0 && ((ulong)flags & (ulong)f) == (ulong)f) { names.Add(f.ToString()); rest &= ~(ulong)f; }
            if (rest != 0) names.Add(rest.ToString(Inv));
            return string.Join(", ", names);
        }

        private static EBoneFlags ReadFlags(string text)
        {
            ulong bits = 0;
            foreach (var part in (text ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (ulong.TryParse(part, NumberStyles.Integer, Inv, out var n)) bits |= n;
                else if (Enum.TryParse<EBoneFlags>(part, true, out var f)) bits |= (ulong)f;
            }
            return (EBoneFlags)bits;
        }

        private Skeleton ReadSkeleton(XElement e)
        {
            var items = (e.Element("Bones")?.Elements("Item") ?? Enumerable.Empty<XElement>()).ToList();
            var bones = new Bone[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                var x = items[i];
                if (Attr(x, "null") != null) continue;
                var name = x.Element("Name")?.Value ?? "";
                JenkIndex.Ensure(name);
                var b = new Bone
                {
                    Name = name,
                    Tag = (ushort)I(x, "Tag"),
                    Index = (short)I(x, "Index", i),
                    ParentIndex = (short)I(x, "ParentIndex", -1),
                    NextSiblingIndex = (short)I(x, "SiblingIndex", -1),
                    Flags = ReadFlags(x.Element("Flags")?.Value),
                    Translation = RV3(x.Element("Translation")),
                    Rotation = RQ(x.Element("Rotation")),
                    Scale = x.Element("Scale") != null ? RV3(x.Element("Scale")) : Vector3.One,
                    TransformUnk = RV4(x.Element("TransformUnk")),
                };
                b.Index2 = (short)I(x, "Index2", b.Index);
                b.AnimTranslation = x.Element("AnimTranslation") != null ? RV3(x.Element("AnimTranslation")) : b.Translation;
                b.AnimRotation = x.Element("AnimRotation") != null ? RQ(x.Element("AnimRotation")) : b.Rotation;
                b.AnimScale = x.Element("AnimScale") != null ? RV3(x.Element("AnimScale")) : b.Scale;
                bones[i] = b;
            }
            var sk = new Skeleton { Bones = new SkeletonBonesBlock { Items = bones } };
            // Parents, then the local and absolute transforms (row vectors: scale, rotate, move,
            // then the parent's), unless the payload kept them.
            for (int i = 0; i < bones.Length; i++)
            {
                var b = bones[i];
                if (b == null) continue;
                b.Parent = b.ParentIndex >= 0 && b.ParentIndex < bones.Length && b.ParentIndex != i ? bones[b.ParentIndex] : null;
            }
            for (int i = 0; i < bones.Length; i++)
            {
                var b = bones[i];
                if (b == null) continue;
                var x = items[i];
                b.AnimTransform = x.Element("AnimTransform") != null ? RM(x.Element("AnimTransform"))
                    : Matrix.Scaling(b.AnimScale) * Matrix.RotationQuaternion(b.AnimRotation) * Matrix.Translation(b.AnimTranslation);
            }
            for (int i = 0; i < bones.Length; i++)
            {
                var b = bones[i];
                if (b == null) continue;
                if (items[i].Element("AbsTransform") != null) { b.AbsTransform = RM(items[i].Element("AbsTransform")); continue; }
                var m = b.AnimTransform;
                var guard = 0;
                for (var p = b.Parent; p != null && guard < bones.Length; p = p.Parent, guard++) m *= p.AnimTransform;
                b.AbsTransform = m;
            }
            // A skeleton read from the fragment XML carries no transforms: both come out model-space,
            // as Skeleton.BuildTransformations makes them.
            if (items.All(x => x.Element("AnimTransform") == null && x.Element("AbsTransform") == null)) sk.BuildTransformations();
            if (e.Element("BoneTags") is { } tags)
            {
                var array = new SkeletonBoneTag[int.Parse(Attr(tags, "count") ?? "0", Inv)];
                var last = new SkeletonBoneTag[array.Length];
                foreach (var t in tags.Elements("Item"))
                {
                    int slot = int.Parse(Attr(t, "slot"), Inv);
                    var tag = new SkeletonBoneTag { BoneTag = uint.Parse(Attr(t, "tag"), Inv), BoneIndex = uint.Parse(Attr(t, "index"), Inv) };
                    if (last[slot] == null) array[slot] = tag; else last[slot].Next = tag;
                    last[slot] = tag;
                }
                sk.BoneTags = new ResourcePointerArray64<SkeletonBoneTag> { data_items = array };
            }
            else
            {
                // The tag table of a skeleton read from XML: one bucket per bone, each chain in
                // ascending index order.
                int buckets = Math.Max(1, bones.Length);
                var array = new SkeletonBoneTag[buckets];
                for (int i = bones.Length - 1; i >= 0; i--)
                {
                    if (bones[i] == null) continue;
                    int slot = (int)(bones[i].Tag % (uint)buckets);
                    array[slot] = new SkeletonBoneTag { BoneTag = bones[i].Tag, BoneIndex = (uint)i, Next = array[slot] };
                }
                sk.BoneTags = new ResourcePointerArray64<SkeletonBoneTag> { data_items = array };
            }
            sk.BonesMap = new Dictionary<ushort, Bone>();
            foreach (var b in bones)
                if (b != null) sk.BonesMap[b.Tag] = b;
            return sk;
        }

        #endregion

        #region models and geometry

        private XElement Models(string name, DrawableModel[] models, ShaderGroup sg)
        {
            var e = new XElement(name);
            foreach (var m in models)
            {
                if (m == null) { e.Add(new XElement("Item", new XAttribute("null", 1))); continue; }
                // RenderMask, Flags and Unknown1 are written here as the fixed values 255, 1 and
                // 1. The CodeWalker library writes the model's own values for these three.
                var item = new XElement("Item",
                    Val("RenderMask", 255),
                    Val("Flags", 1),
                    Val("HasSkin", m.HasSkin),
                    Val("BoneIndex", m.BoneIndex),
                    Val("Unknown1", 1));
                if (Payload)
                {
                    if (m.BoundsData != null) item.Add(new XElement("BoundsData", m.BoundsData.Select(b => new XElement("Item", V4("Min", b.Min), V4("Max", b.Max)))));
                    if (m.ShaderMapping != null) item.Add(new XElement("ShaderMapping", string.Join(" ", m.ShaderMapping)));
                }
                var geoms = new XElement("Geometries");
                foreach (var g in m.Geometries ?? Array.Empty<DrawableGeometry>())
                    geoms.Add(g == null ? new XElement("Item", new XAttribute("null", 1)) : Geometry(g, sg));
                item.Add(geoms);
                e.Add(item);
            }
            return e;
        }

        private DrawableModel[] ReadModels(XElement e, ShaderFX[] shaders)
        {
            var list = new List<DrawableModel>();
            foreach (var x in e.Elements("Item"))
            {
                if (Attr(x, "null") != null) { list.Add(null); continue; }
                var m = new DrawableModel
                {
                    HasSkin = (byte)I(x, "HasSkin"),
                    BoneIndex = (byte)I(x, "BoneIndex"),
                };
                m.Geometries = (x.Element("Geometries")?.Elements("Item") ?? Enumerable.Empty<XElement>())
                    .Select(g => Attr(g, "null") != null ? null : ReadGeometry(g, shaders)).ToArray();
                if (x.Element("ShaderMapping") is { } sm)
                    m.ShaderMapping = Numbers(sm.Value).Select(v => (ushort)v).ToArray();
                else
                    m.ShaderMapping = m.Geometries.Select(g => g?.ShaderID ?? 0).ToArray();
                if (x.Element("BoundsData") is { } bd)
                    m.BoundsData = bd.Elements("Item").Select(b => new AABB_s { Min = RV4(b.Element("Min")), Max = RV4(b.Element("Max")) }).ToArray();
                else
                {
                    // One box for the whole model first when it has several geometries, then one per geometry.
                    var boxes = m.Geometries.Where(g => g != null).Select(g => g.AABB).ToList();
                    if (boxes.Count > 1)
                    {
                        var min = boxes.Select(b => b.Min).Aggregate(Vector4.Min);
                        var max = boxes.Select(b => b.Max).Aggregate(Vector4.Max);
                        boxes.Insert(0, new AABB_s { Min = min, Max = max });
                    }
                    m.BoundsData = boxes.ToArray();
                }
                list.Add(m);
            }
            return list.ToArray();
        }

        private XElement Geometry(DrawableGeometry g, ShaderGroup sg)
        {
            var e = new XElement("Item", Val("ShaderIndex", g.ShaderID),
                V4("BoundingBoxMin", g.AABB.Min), V4("BoundingBoxMax", g.AABB.Max));
            if (g.BoneIds != null) e.Add(new XElement("BoneIDs", string.Join(", ", g.BoneIds)));
            var vb = g.VertexBuffer;
            var d1 = vb != null ? vb.Data1 ?? (vb.Data2 == null && !Payload ? g.VertexData : null) : g.VertexData;
            var d2 = vb?.Data2;
            // The layout is the one the vertex rows follow.
            var info = d1?.Info ?? vb?.Info ?? d2?.Info;
            // The vertex buffer's Flags is always written as 0 in this stub. The CodeWalker
            // library writes the buffer's own flags value.
            var x = new XElement("VertexBuffer", Val("Flags", 0));
            if (info != null) x.Add(Layout(info));
            if (Payload && vb != null && !ReferenceEquals(vb.Info, info))
                x.Add(vb.Info == null ? new XElement("BufferLayout", new XAttribute("null", 1)) : Layout(vb.Info).Also(l => l.Name = "BufferLayout"));
            if (d1 != null) x.Add(VertexRows("Data", d1, info));
            if (d2 != null)
            {
                if (ReferenceEquals(d2, d1)) x.Add(new XElement("Data2", new XAttribute("same", "Data")));
                else x.Add(VertexRows("Data2", d2, info));
            }
            if (Payload)
            {
                x.Add(new XAttribute("vertexCount", vb?.VertexCount ?? 0), new XAttribute("vertexStride", vb?.VertexStride ?? 0),
                    new XAttribute("buffer", vb != null ? 1 : 0));
                // Which block the geometry's own VertexData is.
                var own = g.VertexData == null ? "none" : ReferenceEquals(g.VertexData, d1) ? "Data" : ReferenceEquals(g.VertexData, d2) ? "Data2" : "own";
                x.Add(new XAttribute("geometryData", own));
                if (own == "own") x.Add(VertexRows("GeometryData", g.VertexData, g.VertexData.Info ?? info));
            }
            e.Add(x);
            var ib = new XElement("IndexBuffer");
            var indices = g.IndexBuffer?.Indices;
            if (indices != null)
            {
                GraphicsBytes += indices.Length * 2;
                if (Payload)
                {
                    var bytes = new byte[indices.Length * 2];
                    Buffer.BlockCopy(indices, 0, bytes, 0, bytes.Length);
                    ib.Add(new XElement("Data", new XAttribute("encoding", "base64"), Convert.ToBase64String(bytes)));
                }
                else
                {
                    var text = new StringBuilder();
                    for (int i = 0; i < indices.Length; i++)
                        text.Append(i % 24 == 0 ? "\n" : " ").Append(indices[i].ToString(Inv));
                    ib.Add(new XElement("Data", text.Append('\n').ToString()));
                }
            }
            if (Payload)
            {
                if (g.IndexBuffer == null) ib.Add(new XAttribute("null", 1));
                else ib.Add(new XAttribute("count", g.IndexBuffer.IndicesCount));
                e.Add(new XElement("Counts", new XAttribute("vertices", g.VerticesCount), new XAttribute("stride", g.VertexStride),
                    new XAttribute("indices", g.IndicesCount), new XAttribute("triangles", g.TrianglesCount)));
            }
            e.Add(ib);
            return e;
        }

        private static XElement Layout(VertexDeclaration d)
        {
            // The layout is always named GTAV1, and each component gets a type attribute. The
            // CodeWalker library names the layout by the declaration's own types value and writes
            // the components as bare elements.
            var e = new XElement("Layout", new XAttribute("type", "GTAV1"));
            if (d.Unknown_6h != 0) e.Add(new XAttribute("unknown6", d.Unknown_6h));
            for (int c = 0; c < 16; c++)
                if ((d.Flags & (1u << c)) != 0)
                    e.Add(new XElement(Semantics[c], new XAttribute("type", TypeOf(d, c).ToString())));
            return e;
        }

        private static VertexDeclaration ReadLayout(XElement e)
        {
            uint flags = 0;
            ulong types = 0;
            foreach (var x in e.Elements())
            {
                int c = Array.IndexOf(Semantics, x.Name.LocalName);
                if (c < 0) continue;
                var type = DefaultType(c);
                if (Attr(x, "type") is { } t)
                {
                    if (Enum.TryParse<VertexComponentType>(t, true, out var parsed)) type = parsed;
                }
                flags |= 1u << c;
                types = (types & ~(0xFUL << (c * 4))) | ((ulong)type << (c * 4));
            }
            var d = new VertexDeclaration { Flags = flags, Types = (VertexDeclarationTypes)types };
            if (Attr(e, "unknown6") is { } u) d.Unknown_6h = byte.Parse(u, Inv);
            d.UpdateCountAndStride();
            return d;
        }

        private XElement VertexRows(string name, VertexData vd, VertexDeclaration info)
        {
            var bytes = vd.VertexBytes ?? Array.Empty<byte>();
            GraphicsBytes += bytes.Length;
            if (Payload)
            {
                var x = new XElement(name, new XAttribute("encoding", "base64"), new XAttribute("count", vd.VertexCount),
                    new XAttribute("stride", vd.VertexStride), new XAttribute("vertexType", (uint)vd.VertexType),
                    Convert.ToBase64String(bytes));
                // A block whose declaration isn't the buffer's layout keeps its own.
                if (vd.Info == null) x.Add(new XAttribute("info", "none"));
                else if (!ReferenceEquals(vd.Info, info)) x.Add(new XAttribute("info", "own"), Layout(vd.Info));
                return x;
            }
            info = vd.Info ?? info;
            var text = new StringBuilder("\n");
            int stride = vd.VertexStride > 0 ? vd.VertexStride : info != null ? StrideOf(info) : 0;
            for (int v = 0; v < vd.VertexCount && info != null && (v + 1) * stride <= bytes.Length; v++)
            {
                var groups = new List<string>();
                for (int c = 0; c < 16; c++)
                {
                    if ((info.Flags & (1u << c)) == 0) continue;
                    groups.Add(ComponentText(bytes, v * stride + OffsetOf(info, c), TypeOf(info, c)));
                }
                text.Append(string.Join("   ", groups)).Append('\n');
            }
            return new XElement(name, text.ToString());
        }

        private static string ComponentText(byte[] b, int at, VertexComponentType t)
        {
            if (IsFloat(t))
                return string.Join(" ", Enumerable.Range(0, SizeOf(t) / 4).Select(i => F(BitConverter.ToSingle(b, at + i * 4))));
            if (IsHalf(t))
                return string.Join(" ", Enumerable.Range(0, SizeOf(t) / 2).Select(i => F((float)BitConverter.ToHalf(b, at + i * 2))));
            return string.Join(" ", Enumerable.Range(0, SizeOf(t)).Select(i => b[at + i].ToString(Inv)));
        }

        private static void PutComponent(byte[] b, int at, VertexComponentType t, float[] values)
        {
            float Get(int i) => i < values.Length ? values[i] : 0f;
            if (IsFloat(t))
                for (int i = 0; i < SizeOf(t) / 4; i++) BitConverter.TryWriteBytes(new Span<byte>(b, at + i * 4, 4), Get(i));
            else if (IsHalf(t))
                for (int i = 0; i < SizeOf(t) / 2; i++) BitConverter.TryWriteBytes(new Span<byte>(b, at + i * 2, 2), (System.Half)Get(i));
            else
            {
                // Raw bytes; values written as normalised floats (|v| <= 1 with a fraction) are scaled.
                bool normalised = values.Any(v => v != MathF.Floor(v)) && values.All(v => v >= -1f && v <= 1f);
                for (int i = 0; i < SizeOf(t); i++)
                {
                    float v = Get(i);
                    int n = normalised
                        ? (t == VertexComponentType.RGBA8SNorm ? (int)MathF.Round(v * 127f) : (int)MathF.Round(v * 255f))
                        : (int)MathF.Round(v);
                    b[at + i] = unchecked((byte)Math.Clamp(n, -128, 255));
                }
            }
        }

        private static VertexData ReadVertexRows(XElement x, VertexDeclaration info)
        {
            if (Attr(x, "info") == "own" && x.Element("Layout") is { } own) info = ReadLayout(own);
            else if (Attr(x, "info") == "none") info = null;
            var vd = new VertexData { Info = info };
            int stride = info != null ? StrideOf(info) : 0;
            if (Attr(x, "encoding") == "base64")
            {
                var text = string.Concat(x.Nodes().OfType<XText>().Select(t => t.Value)).Trim();
                vd.VertexBytes = Convert.FromBase64String(text);
                vd.VertexStride = Attr(x, "stride") is { } s ? int.Parse(s, Inv) : stride;
                vd.VertexCount = Attr(x, "count") is { } c ? int.Parse(c, Inv) : vd.VertexStride > 0 ? vd.VertexBytes.Length / vd.VertexStride : 0;
                vd.VertexType = Attr(x, "vertexType") is { } vt ? (VertexType)uint.Parse(vt, Inv) : (VertexType)(info?.Flags ?? 0);
                return vd;
            }
            var rows = x.Value.Split('\n').Select(r => r.Trim()).Where(r => r.Length > 0).ToList();
            var bytes = new byte[rows.Count * stride];
            var present = Enumerable.Range(0, 16).Where(c => info != null && (info.Flags & (1u << c)) != 0).ToArray();
            for (int v = 0; v < rows.Count; v++)
            {
                var groups = rows[v].Split("   ", StringSplitOptions.RemoveEmptyEntries);
                // A row without one group per component is read as one run of values, each
                // component taking as many as it holds.
                var flat = groups.Length != present.Length ? Numbers(rows[v]) : null;
                int next = 0;
                for (int g = 0; g < present.Length; g++)
                {
                    int c = present[g];
                    var type = TypeOf(info, c);
                    float[] values;
                    if (flat == null) values = Numbers(groups[g]);
                    else
                    {
                        int n = IsFloat(type) ? SizeOf(type) / 4 : IsHalf(type) ? SizeOf(type) / 2 : SizeOf(type);
                        values = flat.Skip(next).Take(n).ToArray();
                        next += n;
                    }
                    PutComponent(bytes, v * stride + OffsetOf(info, c), type, values);
                }
            }
            vd.VertexBytes = bytes;
            vd.VertexCount = rows.Count;
            vd.VertexStride = stride;
            vd.VertexType = (VertexType)(info?.Flags ?? 0);
            return vd;
        }

        private DrawableGeometry ReadGeometry(XElement e, ShaderFX[] shaders)
        {
            var g = new DrawableGeometry
            {
                ShaderID = (ushort)I(e, "ShaderIndex"),
                AABB = new AABB_s { Min = RV4(e.Element("BoundingBoxMin")), Max = RV4(e.Element("BoundingBoxMax")) },
            };
            if (shaders != null && g.ShaderID < shaders.Length) g.Shader = shaders[g.ShaderID];
            if (e.Element("BoneIDs") is { } ids) g.BoneIds = Numbers(ids.Value).Select(v => (ushort)v).ToArray();
            var x = e.Element("VertexBuffer");
            VertexDeclaration info = x?.Element("Layout") is { } layout ? ReadLayout(layout) : null;
            VertexData d1 = null, d2 = null;
            if (x?.Element("Data") is { } data) d1 = ReadVertexRows(data, info);
            if (x?.Element("Data2") is { } data2) d2 = Attr(data2, "same") != null ? d1 : ReadVertexRows(data2, info);
            var main = d1 ?? d2;
            bool buffer = x != null && Attr(x, "buffer") != "0";
            if (buffer)
            {
                var bufferInfo = x.Element("BufferLayout") is { } bl ? (Attr(bl, "null") != null ? null : ReadLayout(bl)) : info;
                g.VertexBuffer = new VertexBuffer
                {
                    Data1 = d1,
                    Data2 = d2,
                    Info = bufferInfo,
                    VertexCount = Attr(x, "vertexCount") is { } vc ? uint.Parse(vc, Inv) : (uint)(main?.VertexCount ?? 0),
                    VertexStride = Attr(x, "vertexStride") is { } vs ? ushort.Parse(vs, Inv) : (ushort)(info != null ? StrideOf(info) : 0),
                };
            }
            g.VertexData = Attr(x, "geometryData") switch
            {
                "none" => null,
                "Data" => d1,
                "Data2" => d2,
                "own" => x.Element("GeometryData") is { } gd ? ReadVertexRows(gd, info) : main,
                _ => main,
            };
            var ib = e.Element("IndexBuffer");
            ushort[] indices = null;
            if (ib?.Element("Data") is { } idata)
            {
                if (Attr(idata, "encoding") == "base64")
                {
                    var bytes = Convert.FromBase64String(idata.Value.Trim());
                    indices = new ushort[bytes.Length / 2];
                    Buffer.BlockCopy(bytes, 0, indices, 0, indices.Length * 2);
                }
                else indices = Numbers(idata.Value).Select(v => (ushort)v).ToArray();
            }
            if (ib != null && Attr(ib, "null") == null)
                g.IndexBuffer = new IndexBuffer
                {
                    Indices = indices ?? Array.Empty<ushort>(),
                    IndicesCount = Attr(ib, "count") is { } ic ? uint.Parse(ic, Inv) : (uint)(indices?.Length ?? 0),
                };
            if (e.Element("Counts") is { } counts)
            {
                g.VerticesCount = ushort.Parse(Attr(counts, "vertices"), Inv);
                g.VertexStride = ushort.Parse(Attr(counts, "stride"), Inv);
                g.IndicesCount = uint.Parse(Attr(counts, "indices"), Inv);
                g.TrianglesCount = uint.Parse(Attr(counts, "triangles"), Inv);
            }
            else
            {
                g.VerticesCount = (ushort)Math.Min(ushort.MaxValue, main?.VertexCount ?? 0);
                g.VertexStride = (ushort)(info != null ? StrideOf(info) : 0);
                g.IndicesCount = (uint)(indices?.Length ?? 0);
                g.TrianglesCount = g.IndicesCount / 3;
            }
            return g;
        }

        #endregion

        #region bounds

        private static readonly string[] BoundVocabulary =
        {
            nameof(Bounds.BoxMin), nameof(Bounds.BoxMax), nameof(Bounds.BoxCenter), nameof(Bounds.SphereCenter),
            nameof(Bounds.SphereRadius), nameof(Bounds.Margin), nameof(Bounds.Volume), nameof(Bounds.MaterialIndex),
            nameof(Bounds.Transform), nameof(BoundComposite.Children), nameof(BoundGeometry.CenterGeom),
            nameof(BoundGeometry.Vertices), nameof(BoundGeometry.Polygons), nameof(BoundGeometry.Materials),
            nameof(BoundGeometry.PolygonMaterialIndices), nameof(BoundShape.Kind), nameof(Bounds.Position),
        };

        private static string KindOf(Bounds b) => b switch
        {
            BoundShape s => s.Kind,
            BoundComposite => "Composite",
            BoundBVH => "GeometryBVH",
            BoundGeometry => "Geometry",
            _ => b.Type.ToString(),
        };

        private XElement Bound(string name, Bounds b)
        {
            var e = new XElement(name, new XAttribute("type", KindOf(b)),
                V3("BoxMin", b.BoxMin), V3("BoxMax", b.BoxMax), V3("BoxCenter", b.BoxCenter), V3("SphereCenter", b.SphereCenter),
                Val("SphereRadius", F(b.SphereRadius)), Val("Margin", F(b.Margin)), Val("Volume", F(b.Volume)),
                Val("MaterialIndex", b.MaterialIndex));
            if (b is BoundComposite bc)
            {
                var children = new XElement("Children");
                foreach (var c in bc.Children?.data_items ?? Array.Empty<Bounds>())
                    children.Add(c == null ? new XElement("Item", new XAttribute("null", 1)) : Bound("Item", c));
                e.Add(children);
            }
            if (b is BoundGeometry g)
            {
                e.Add(V3("GeometryCenter", g.CenterGeom));
                var materials = new XElement("Materials");
                foreach (var m in g.Materials ?? Array.Empty<BoundMaterial_s>())
                    materials.Add(new XElement("Item", Val("Type", m.Type.Index), new XElement("Flags", m.Flags == 0 ? "NONE" : m.Flags.ToString())));
                e.Add(materials);
                var vertices = new StringBuilder("\n");
                foreach (var v in g.Vertices ?? Array.Empty<Vector3>())
                    vertices.Append(F(v.X)).Append(", ").Append(F(v.Y)).Append(", ").Append(F(v.Z)).Append('\n');
                e.Add(new XElement("Vertices", vertices.ToString()));
                var polygons = new XElement("Polygons");
                var polys = g.Polygons ?? Array.Empty<BoundPolygon>();
                for (int i = 0; i < polys.Length; i++)
                {
                    if (polys[i] is not BoundPolygonTriangle t) continue;
                    var m = g.PolygonMaterialIndices != null && i < g.PolygonMaterialIndices.Length ? g.PolygonMaterialIndices[i] : 0;
                    // f1, f2 and f3 are always written as 0 here. The CodeWalker library writes
                    // each vertex's flag bit, taken from the triangle's packed vertex indices.
                    var x = new XElement("Triangle", new XAttribute("m", m), new XAttribute("v1", t.vertIndex1),
                        new XAttribute("v2", t.vertIndex2), new XAttribute("v3", t.vertIndex3),
                        new XAttribute("f1", 0), new XAttribute("f2", 0), new XAttribute("f3", 0));
                    if (Payload)
                        x.Add(new XAttribute("e1", t.edgeIndex1), new XAttribute("e2", t.edgeIndex2), new XAttribute("e3", t.edgeIndex3),
                            new XAttribute("mt", t.MaterialCustom.Type.Index), new XAttribute("mf", (ushort)t.MaterialCustom.Flags));
                    polygons.Add(x);
                }
                e.Add(polygons);
            }
            e.Add(M("CompositeTransform", b.Transform));
            if (Payload) AddExtras(e, b, BoundVocabulary);
            return e;
        }

        private Bounds ReadBound(XElement e)
        {
            var kind = Attr(e, "type") ?? "Geometry";
            Bounds b = kind switch
            {
                "Composite" => new BoundComposite(),
                "Geometry" => new BoundGeometry(),
                "GeometryBVH" => new BoundBVH(),
                _ => new BoundShape { Kind = kind },
            };
            if (Enum.TryParse<BoundsType>(kind, out var type)) b.Type = type;
            b.BoxMin = RV3(e.Element("BoxMin"));
            b.BoxMax = RV3(e.Element("BoxMax"));
            b.BoxCenter = RV3(e.Element("BoxCenter"));
            b.SphereCenter = RV3(e.Element("SphereCenter"));
            b.SphereRadius = Fl(e, "SphereRadius");
            b.Margin = Fl(e, "Margin");
            b.Volume = Fl(e, "Volume");
            b.MaterialIndex = (byte)I(e, "MaterialIndex");
            b.Transform = RM(e.Element("CompositeTransform"));
            if (b is BoundComposite bc)
                bc.Children = new ResourcePointerArray64<Bounds>
                {
                    data_items = (e.Element("Children")?.Elements("Item") ?? Enumerable.Empty<XElement>())
                        .Select(c => Attr(c, "null") != null ? null : ReadBound(c)).ToArray(),
                };
            if (b is BoundGeometry g)
            {
                g.CenterGeom = RV3(e.Element("GeometryCenter"));
                g.Materials = (e.Element("Materials")?.Elements("Item") ?? Enumerable.Empty<XElement>())
                    .Select(m => new BoundMaterial_s
                    {
                        Type = new BoundsMaterialType { Index = (byte)I(m, "Type") },
                        Flags = ReadMaterialFlags(m.Element("Flags")?.Value),
                    }).ToArray();
                var numbers = Numbers(e.Element("Vertices")?.Value);
                g.Vertices = Enumerable.Range(0, numbers.Length / 3).Select(i => new Vector3(numbers[i * 3], numbers[i * 3 + 1], numbers[i * 3 + 2])).ToArray();
                var polys = new List<BoundPolygon>();
                var mats = new List<byte>();
                foreach (var t in e.Element("Polygons")?.Elements("Triangle") ?? Enumerable.Empty<XElement>())
                {
                    int A(string n) => int.TryParse(Attr(t, n), NumberStyles.Integer, Inv, out var v) ? v : 0;
                    var tri = new BoundPolygonTriangle
                    {
                        Type = BoundPolygonType.Triangle,
                        Owner = g,
                        Index = polys.Count,
                        vertIndex1 = A("v1"),
                        vertIndex2 = A("v2"),
                        vertIndex3 = A("v3"),
                        edgeIndex1 = Attr(t, "e1") != null ? A("e1") : -1,
                        edgeIndex2 = Attr(t, "e2") != null ? A("e2") : -1,
                        edgeIndex3 = Attr(t, "e3") != null ? A("e3") : -1,
                    };
                    tri.VertexIndices = new[] { tri.vertIndex1, tri.vertIndex2, tri.vertIndex3 };
                    if (Attr(t, "mt") != null)
                        tri.MaterialCustom = new BoundMaterial_s { Type = new BoundsMaterialType { Index = (byte)A("mt") }, Flags = (EBoundMaterialFlags)A("mf") };
                    polys.Add(tri);
                    mats.Add((byte)A("m"));
                }
                g.Polygons = polys.ToArray();
                g.PolygonMaterialIndices = mats.ToArray();
                g.VerticesCount = (uint)g.Vertices.Length;
                g.PolygonsCount = (uint)polys.Count;
                g.MaterialsCount = (byte)g.Materials.Length;
            }
            ReadExtras(e, b, BoundVocabulary);
            return b;
        }

        private static EBoundMaterialFlags ReadMaterialFlags(string text)
        {
            ulong bits = 0;
            foreach (var part in (text ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (ulong.TryParse(part, NumberStyles.Integer, Inv, out var n)) bits |= n;
                else if (Enum.TryParse<EBoundMaterialFlags>(part, true, out var f)) bits |= (ulong)f;
            }
            return (EBoundMaterialFlags)bits;
        }

        #endregion
    }

    internal static class XmlExtensions
    {
        public static T Also<T>(this T value, Action<T> action)
        {
            action(value);
            return value;
        }
    }
}
