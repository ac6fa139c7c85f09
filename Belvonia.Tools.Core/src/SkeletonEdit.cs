/*
 * Adds bones to a fragment skeleton and rebuilds its tables. Call Add for each new bone, then
 * Place to pose it, then Finish once so the indices, tag hash table, parent links and per-bone
 * transform slots all match the enlarged list.
 */
using CodeWalker.GameFiles;
using SharpDX;

namespace Belvonia.Tools.Core;

internal static class SkeletonEdit {
	public static Bone Add(List<Bone> bones, string name, Bone parent, string fileName) {
		// The cap keeps the count within a byte, which Finish stores in byte-sized item counts.
		if (bones.Count >= 255) {
			throw new InvalidOperationException($"{fileName} already has 255 bones; no room for {name}.");
		}
		var bone = new Bone {
			Name = name,
			Tag = Bone.CalculateBoneHash(name),
			Index = (short)bones.Count,
			Index2 = (short)bones.Count,
			ParentIndex = parent.Index,
			NextSiblingIndex = -1,
			Parent = parent,
			Flags = EBoneFlags.RotX | EBoneFlags.RotY | EBoneFlags.RotZ,
			Scale = Vector3.One,
			AnimScale = Vector3.One,
			TransformUnk = new Vector4(0f, 4f, -3f, 0f),
		};
		// Links the new bone after the parent's current last child, the one whose sibling link is
		// still -1; a first child gets no link here.
		var lastChild = bones.LastOrDefault(b => b.ParentIndex == parent.Index && b.NextSiblingIndex < 0);
		if (lastChild is not null) lastChild.NextSiblingIndex = bone.Index;
		bones.Add(bone);
		return bone;
	}

	public static void Place(Bone bone, Vector3 position, Quaternion rotation) {
		Matrix parent = bone.Parent?.AbsTransform ?? Matrix.Identity;
		// Expresses the requested absolute pose relative to the parent's absolute transform in
		// row-vector order; any scale is discarded by Decompose.
		Matrix relative = Matrix.AffineTransformation(1f, rotation, position) * Matrix.Invert(parent);
		relative.Decompose(out _, out Quaternion local, out Vector3 translation);
		local.Normalize();
		bone.Rotation = bone.AnimRotation = local;
		bone.Translation = bone.AnimTranslation = translation;
	}

	public static void Finish(YftFile yft, Skeleton skeleton, List<Bone> bones, bool grew) {
		if (grew) {
			// The old bucket count is read before the items change so the rebuilt tag table keeps
			// its size.
			int buckets = skeleton.BoneTags?.data_items?.Length ?? 0;
			skeleton.Bones.Items = [.. bones];
			skeleton.BuildIndices();
			if (buckets >= 2) Tags(skeleton, buckets);
			else skeleton.BuildBoneTags();
			skeleton.AssignBoneParents();
			var transforms = yft.Fragment.BoneTransforms;
			if (transforms?.Items is not null && transforms.Items.Length < bones.Count) {
				var identity = new Matrix3_s([1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0]);
				var list = new List<Matrix3_s>();
				list.AddRange(transforms.Items);
				list.AddRange(Enumerable.Repeat(identity, bones.Count - transforms.Items.Length));
				transforms.Items = [.. list];
				transforms.ItemCount1 = transforms.ItemCount2 = (byte)bones.Count;
			}
		}
		skeleton.BuildTransformations();
		skeleton.BuildBonesMap();
	}

	private static void Tags(Skeleton skeleton, int buckets) {
		var array = new SkeletonBoneTag[buckets];
		var items = skeleton.Bones.Items;
		for (int i = items.Length - 1; i >= 0; i--) {
			// Looping from the last bone pushes each entry onto its bucket's head, so every chain
			// ends in ascending index order; with 4 buckets, tag 10 lands in slot 2.
			int slot = (int)(items[i].Tag % (uint)buckets);
			array[slot] = new SkeletonBoneTag { BoneTag = (uint)items[i].Tag, BoneIndex = (uint)i, Next = array[slot] };
		}
		skeleton.BoneTags = new ResourcePointerArray64<SkeletonBoneTag> { data_items = array };
	}
}
