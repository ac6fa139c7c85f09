// Stand-in for the CodeWalker library (Resources): not the real library, written from the calls that Belvonia Tools makes.
using System;
using System.Collections.Generic;
using SharpDX;

namespace CodeWalker.GameFiles
{
    public class YtdFile
    {
        public string Name { get; set; }
        public TextureDictionary TextureDict { get; set; }
        public void Load(byte[] data) => throw new NotImplementedException();
        public byte[] Save() => throw new NotImplementedException();
    }

    public class YftFile
    {
        public string Name { get; set; }
        public FragType Fragment { get; set; }
        public void Load(byte[] data) => throw new NotImplementedException();
        public byte[] Save() => throw new NotImplementedException();
    }

    public class YddFile
    {
        public Drawable[] Drawables { get; set; }
        public void Load(byte[] data) => throw new NotImplementedException();
        public byte[] Save() => throw new NotImplementedException();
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

    public struct Matrix3_s
    {
        public Matrix3_s(float[] values) { }
    }

    public class FragVehicleGlassWindows
    {
        public Window[] Windows { get; set; }
        public ushort ItemCount { get; set; }
        public void BuildOffsets() => throw new NotImplementedException();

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
