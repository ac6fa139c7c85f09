// Stand-in for the CodeWalker library (Resources): not the real library, written from the calls that Belvonia Tools makes.
//
// The four resource files are the stand-in's RSC7 container (Rsc7.cs) around one payload: the
// stand-in's own XML of the object graph (ResourceXml.cs), UTF-8 and deflated. The payload roots
// are <TextureDictionary> (ytd), <Fragment> (yft), <DrawableDictionary> (ydd) and
// <ClipDictionary> (ycd).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SharpDX;

namespace CodeWalker.GameFiles
{
    /// <summary>
    /// Each resource class's Load hands its bytes to Rsc7.Read, which rejects a payload whose root
    /// is not the expected element, then rebuilds the object graph through ResourceXml; Save goes
    /// the other way, and a null Fragment or Drawables gives null instead of bytes. The texture,
    /// fragment and drawable files pass the writer's GraphicsBytes to Rsc7.Write for the graphics
    /// page flags, while the clip dictionary passes 0. Load keeps a Name that is already set and
    /// fills only a null one, from the payload's name or file attribute.
    /// </summary>
    public class YtdFile
    {
        public string Name { get; set; }
        public TextureDictionary TextureDict { get; set; }

        public void Load(byte[] data)
        {
            var root = Rsc7.Read(data, "TextureDictionary");
            Name ??= root.Attribute("name")?.Value;
            TextureDict = new ResourceXml(null).ReadTextureDict(root);
        }

        public byte[] Save()
        {
            var writer = new ResourceXml(null);
            var root = writer.TextureDict("TextureDictionary", TextureDict);
            if (Name != null) root.Add(new XAttribute("name", Name));
            return Rsc7.Write(Rsc7.YtdVersion, root, writer.GraphicsBytes);
        }
    }

    public class YftFile
    {
        public string Name { get; set; }
        public FragType Fragment { get; set; }

        public void Load(byte[] data)
        {
            var root = Rsc7.Read(data, "Fragment");
            Name ??= root.Attribute("file")?.Value;
            Fragment = new ResourceXml(null).ReadFragment(root);
        }

        public byte[] Save()
        {
            if (Fragment == null) return null;
            var writer = new ResourceXml(null);
            var root = writer.Fragment(Fragment);
            if (Name != null) root.Add(new XAttribute("file", Name));
            return Rsc7.Write(Rsc7.YftVersion, root, writer.GraphicsBytes);
        }
    }

    public class YddFile
    {
        public Drawable[] Drawables { get; set; }

        public void Load(byte[] data)
        {
            var root = Rsc7.Read(data, "DrawableDictionary");
            Drawables = ResourceXml.ReadDrawableDictionary(root, null);
        }

        public byte[] Save()
        {
            if (Drawables == null) return null;
            var writer = new ResourceXml(null);
            var root = new XElement("DrawableDictionary",
                Drawables.Select(d => d == null ? new XElement("Item", new XAttribute("null", 1)) : writer.Drawable("Item", d)));
            return Rsc7.Write(Rsc7.YddVersion, root, writer.GraphicsBytes);
        }
    }

    public class YcdFile
    {
        public ClipMapEntry[] ClipMapEntries { get; set; }

        public void Load(byte[] data)
        {
            var root = Rsc7.Read(data, "ClipDictionary");
            ClipMapEntries = (ClipMapEntry[])ResourceXml.ReadGeneric(root.Element("ClipMapEntries"), typeof(ClipMapEntry[]));
        }

        public byte[] Save()
        {
            var root = new XElement("ClipDictionary");
            if (ClipMapEntries != null) root.Add(ResourceXml.Generic("ClipMapEntries", typeof(ClipMapEntry[]), ClipMapEntries));
            return Rsc7.Write(Rsc7.YcdVersion, root, 0);
        }
    }

    public class FragType
    {
        public string Name { get; set; }
        public FragDrawable Drawable { get; set; }
        public ResourcePointerArray64<FragDrawable> DrawableArray { get; set; }
        public FragPhysicsLODGroup PhysicsLODGroup { get; set; }
        public FragBoneTransforms BoneTransforms { get; set; }
        public float BoundingSphereRadius { get; set; }
        public FragVehicleGlassWindows VehicleGlassWindows { get; set; }
    }

    public class FragPhysicsLODGroup
    {
        public FragPhysicsLOD PhysicsLOD1 { get; set; }
        public FragPhysicsLOD PhysicsLOD2 { get; set; }
        public FragPhysicsLOD PhysicsLOD3 { get; set; }
    }

    public class FragPhysicsLOD
    {
        public ResourcePointerArray64<FragPhysTypeChild> Children { get; set; }
        public ResourcePointerArray64<FragPhysTypeGroup> Groups { get; set; }
        public Bounds Bound { get; set; }
        public FragPhysArchetypeTransforms FragTransforms { get; set; }
        public FragPhysArchetype Archetype1 { get; set; }
        public FragPhysArchetype Archetype2 { get; set; }
    }

    public class FragPhysArchetype
    {
        public string Name { get; set; }
    }

    public class FragPhysArchetypeTransforms
    {
        public Matrix[] Matrices { get; set; }
    }

    public class FragPhysTypeGroup
    {
        public FragPhysNameStruct_s Name { get; set; }
        public byte ParentIndex { get; set; }
    }

    public struct FragPhysNameStruct_s
    {
        private readonly string text;

        internal FragPhysNameStruct_s(string text) { this.text = text; }

        public override string ToString() => text ?? "";
    }

    public class FragPhysTypeChild
    {
        public ushort BoneTag { get; set; }
        public FragDrawable Drawable1 { get; set; }
        public FragDrawable Drawable2 { get; set; }
    }

    public class FragBoneTransforms
    {
        public Matrix3_s[] Items { get; set; }
        public byte ItemCount1 { get; set; }
        public byte ItemCount2 { get; set; }
    }

    /// <summary>A 3x4 matrix (three rows of four), kept as its twelve numbers row by row.</summary>
    public struct Matrix3_s
    {
        private readonly float[] values;

        public Matrix3_s(float[] values)
        {
            this.values = new float[12];
            if (values != null) Array.Copy(values, this.values, Math.Min(12, values.Length));
        }

        internal float[] Values => values ?? new float[12];
    }

    public class FragVehicleGlassWindows
    {
        public Window[] Windows { get; set; }
        public ushort ItemCount { get; set; }

        /// <summary>Byte offset of each row's item data, rebuilt by BuildOffsets.</summary>
        internal uint[] Offsets { get; private set; } = Array.Empty<uint>();

        /// <summary>
        /// Recomputes the table's offsets after rows were added or removed: each row's item data
        /// follows the fixed row headers (0x70 bytes a row) and the item data of the rows before it.
        /// </summary>
        public void BuildOffsets()
        {
            var rows = Windows ?? Array.Empty<Window>();
            var offsets = new uint[rows.Length];
            uint at = (uint)(rows.Length * 0x70);
            for (int i = 0; i < rows.Length; i++)
            {
                offsets[i] = at;
                at += rows[i]?.ItemDataByteLength ?? 0;
            }
            Offsets = offsets;
        }

        public class Window
        {
            public Matrix Projection { get; set; }
            public uint UnkUint1 { get; set; }
            public ushort ItemID { get; set; }
            public ushort UnkUshort1 { get; set; }
            public ushort ShatterMapWidth { get; set; }
            public ushort ItemDataCount { get; set; }
            public ushort ItemDataByteLength { get; set; }
            public ushort UnkUshort4 { get; set; }
            public ushort UnkUshort5 { get; set; }
            public float CracksTextureTiling { get; set; }
            public float UnkFloat17 { get; set; }
            public float UnkFloat18 { get; set; }
        }
    }

    public class DrawableBase
    {
        public ShaderGroup ShaderGroup { get; set; }
        public Skeleton Skeleton { get; set; }
        public Joints Joints { get; set; }
        public DrawableModelsBlock DrawableModels { get; set; }
        public Vector3 BoundingBoxMin { get; set; }
        public Vector3 BoundingBoxMax { get; set; }
        public float BoundingSphereRadius { get; set; }
        public Vector3 BoundingCenter { get; set; }
    }

    public class Drawable : DrawableBase
    {

    }

    public class FragDrawable : DrawableBase
    {

    }

    public class ResourcePointerArray64<T> where T : class
    {
        public T[] data_items { get; set; }
    }

    public class ResourceSimpleList64<T>
    {
        public T[] data_items { get; set; }
    }
}
