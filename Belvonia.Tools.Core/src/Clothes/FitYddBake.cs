/*
 * Builds a game drawable-dictionary binary from one rigid mesh by writing the mesh as CodeWalker
 * XML text and passing that text to CodeWalker's XML importer. BakeRigid checks the array lengths
 * and computes an axis-aligned box and a bounding sphere from the positions. It then writes every
 * vertex in a fixed nine-field layout bound to one bone, and places the vertices, indices, names
 * and bounds into a single XML template. The imported bytes are checked for size and header,
 * loaded again through YddFile and saved again, so any result that is returned has already been
 * through a CodeWalker reload.
 */
namespace Belvonia.Tools.Core.Clothes;

using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;
using CodeWalker.GameFiles;

/// <summary>
/// Rigid single-bone YDD bake via CodeWalker XML → YddFile (CodeWalker XmlMeta).
/// </summary>
public static class FitYddBake
{
    /// <param name="Positions">XYZ floats.</param>
    /// <param name="Normals">XYZ floats.</param>
    /// <param name="Uvs">UV floats (V is negated when baked).</param>
    /// <param name="Indices">0-based triangle indices.</param>
    public sealed record MeshData(
        string Name,
        float[] Positions,
        float[] Normals,
        float[] Uvs,
        int[] Indices,
        int BoneTag,
        string DiffuseTextureName);

    /// <summary>
    /// Runs the whole pipeline in one call with no shared state; a validation or parse failure
    /// comes out as an exception, never as a null result.
    /// </summary>
    public static byte[] BakeRigid(MeshData mesh)
    {
        // At least three vertices (nine floats) and one triangle (three indices) are required.
        if (mesh.Positions.Length < 9 || mesh.Indices.Length < 3)
        {
            throw new InvalidDataException("Mesh too small to bake into YDD.");
        }

        // The vertex count comes from positions alone, and integer division drops a trailing
        // partial vertex: 10 floats give vc = 3, and the tenth float is never read.
        var vc = mesh.Positions.Length / 3;
        // Normals and UVs may be longer than needed, since only their first vc entries are read.
        // Shorter arrays would make the later loops index past the end, hence these checks.
        if (mesh.Normals.Length < vc * 3)
        {
            throw new InvalidDataException("Normals missing.");
        }

        if (mesh.Uvs.Length < vc * 2)
        {
            throw new InvalidDataException("UVs missing.");
        }

        // A blank texture name falls back to the mesh name with a suffix, e.g. Name "vest" gives
        // "vest_diff".
        var texName = string.IsNullOrWhiteSpace(mesh.DiffuseTextureName)
            ? mesh.Name + "_diff"
            : mesh.DiffuseTextureName.Trim();

        // The seeds start at the opposite extremes, so the first vertex always replaces them; with
        // at least three vertices present, min and max always end up holding real coordinates.
        var min = new float[] { float.MaxValue, float.MaxValue, float.MaxValue };
        var max = new float[] { float.MinValue, float.MinValue, float.MinValue };
        for (var i = 0; i < vc; i++)
        {
            var x = mesh.Positions[i * 3];
            var y = mesh.Positions[i * 3 + 1];
            var z = mesh.Positions[i * 3 + 2];
            if (x < min[0])
            {
                min[0] = x;
            }

            if (y < min[1])
            {
                min[1] = y;
            }

            if (z < min[2])
            {
                min[2] = z;
            }

            if (x > max[0])
            {
                max[0] = x;
            }

            if (y > max[1])
            {
                max[1] = y;
            }

            if (z > max[2])
            {
                max[2] = z;
            }
        }

        // The sphere is centred on the box centre, with its radius equal to the half-diagonal.
        // Example: min (0,0,0) and max (2,2,1) give centre (1,1,0.5), half-extents (1,1,0.5) and
        // radius sqrt(2.25) = 1.5, plus 0.01, so 1.51.
        var cx = (min[0] + max[0]) * 0.5f;
        var cy = (min[1] + max[1]) * 0.5f;
        var cz = (min[2] + max[2]) * 0.5f;
        var dx = (max[0] - min[0]) * 0.5f;
        var dy = (max[1] - min[1]) * 0.5f;
        var dz = (max[2] - min[2]) * 0.5f;
        // The 0.01 pad keeps the radius above zero even when all vertices coincide.
        var radius = MathF.Sqrt((dx * dx) + (dy * dy) + (dz * dz)) + 0.01f;
        // Invariant culture keeps '.' as the decimal separator, so a comma-decimal system locale
        // cannot write commas into numeric XML values.
        var inv = CultureInfo.InvariantCulture;

        // The capacity is a rough guess of 80 characters per vertex line; the builder grows if a
        // line is longer.
        var vdata = new StringBuilder(vc * 80);
        for (var i = 0; i < vc; i++)
        {
            var px = mesh.Positions[i * 3].ToString(inv);
            var py = mesh.Positions[i * 3 + 1].ToString(inv);
            var pz = mesh.Positions[i * 3 + 2].ToString(inv);
            var nx = mesh.Normals[i * 3].ToString(inv);
            var ny = mesh.Normals[i * 3 + 1].ToString(inv);
            var nz = mesh.Normals[i * 3 + 2].ToString(inv);
            var u = mesh.Uvs[i * 2].ToString(inv);
            // V is negated, so a UV of (0.25, 0.75) is written as 0.25 -0.75.
            var v = (-mesh.Uvs[(i * 2) + 1]).ToString(inv);

            // Each vertex becomes one line whose values follow the Layout order in the template:
            // Position, BlendWeights, BlendIndices, Normal, Colour0, Colour1, TexCoord0,
            // TexCoord1, Tangent. Changing one side without the other would misalign every field.
            vdata.Append(px).Append(' ').Append(py).Append(' ').Append(pz).Append(' ');
            // Full weight on the first slot, with blend index 0, binds every vertex rigidly to the
            // single entry written into BoneIDs.
            vdata.Append("255 0 0 0 "); // BlendWeights x,y,z,w (4 bytes)
            vdata.Append("0 0 0 0 "); // BlendIndices x,y,z,w (single bone)
            vdata.Append(nx).Append(' ').Append(ny).Append(' ').Append(nz).Append(' ');
            vdata.Append("255 255 255 255 "); // Colour0 (4 bytes)
            vdata.Append("0 0 0 0 "); // Colour1 (4 bytes)
            vdata.Append(u).Append(' ').Append(v).Append(' ');
            vdata.Append("0 0 "); // TexCoord1 u,v
            vdata.Append("1 0 0 1\n"); // Tangent x,y,z,w
        }

        // Indices are joined by single spaces with no trailing separator, e.g. [0,1,2,2,1,3]
        // becomes "0 1 2 2 1 3".
        var idata = new StringBuilder(mesh.Indices.Length * 4);
        for (var i = 0; i < mesh.Indices.Length; i++)
        {
            if (i > 0)
            {
                idata.Append(' ');
            }

            idata.Append(mesh.Indices[i].ToString(inv));
        }

        // A blank mesh name becomes "drawable_000"; otherwise the trimmed name is used.
        var name = string.IsNullOrWhiteSpace(mesh.Name) ? "drawable_000" : mesh.Name.Trim();
        // A BoneTag of 0 is treated as unset and replaced by 31086.
        var bone = mesh.BoneTag == 0 ? 31086 : mesh.BoneTag;

        // Only the two names pass through SecurityElement.Escape; the numbers and index text are
        // built with invariant formatting. The same box is written both at drawable level and on
        // the geometry, the latter with w="0".
        var xml = $"""
<?xml version="1.0" encoding="UTF-8"?>
<DrawableDictionary>
 <Item>
  <Name>{SecurityElement.Escape(name)}</Name>
  <BoundingSphereCenter x="{cx.ToString(inv)}" y="{cy.ToString(inv)}" z="{cz.ToString(inv)}" />
  <BoundingSphereRadius value="{radius.ToString(inv)}" />
  <BoundingBoxMin x="{min[0].ToString(inv)}" y="{min[1].ToString(inv)}" z="{min[2].ToString(inv)}" />
  <BoundingBoxMax x="{max[0].ToString(inv)}" y="{max[1].ToString(inv)}" z="{max[2].ToString(inv)}" />
  <LodDistHigh value="9998" />
  <LodDistMed value="9998" />
  <LodDistLow value="9998" />
  <LodDistVlow value="9998" />
  <FlagsHigh value="1" />
  <FlagsMed value="0" />
  <FlagsLow value="0" />
  <FlagsVlow value="0" />
  <ShaderGroup>
   <Shaders>
    <Item>
     <Name>ped_default</Name>
     <FileName>ped_default.sps</FileName>
     <RenderBucket value="0" />
     <Parameters>
      <Item name="DiffuseSampler" type="Texture">
       <Name>{SecurityElement.Escape(texName)}</Name>
      </Item>
      <Item name="VolumeSampler" type="Texture" />
      <Item name="matMaterialColorScale" type="Vector" x="1" y="0" z="0" w="1" />
      <Item name="HardAlphaBlend" type="Vector" x="1" y="0" z="0" w="0" />
     </Parameters>
    </Item>
   </Shaders>
  </ShaderGroup>
  <DrawableModelsHigh>
   <Item>
    <RenderMask value="255" />
    <Flags value="1" />
    <HasSkin value="1" />
    <BoneIndex value="0" />
    <Unknown1 value="0" />
    <Geometries>
     <Item>
      <ShaderIndex value="0" />
      <BoundingBoxMin x="{min[0].ToString(inv)}" y="{min[1].ToString(inv)}" z="{min[2].ToString(inv)}" w="0" />
      <BoundingBoxMax x="{max[0].ToString(inv)}" y="{max[1].ToString(inv)}" z="{max[2].ToString(inv)}" w="0" />
      <BoneIDs>{bone}</BoneIDs>
      <VertexBuffer>
       <Flags value="0" />
       <Layout type="GTAV1">
        <Position />
        <BlendWeights />
        <BlendIndices />
        <Normal />
        <Colour0 />
        <Colour1 />
        <TexCoord0 />
        <TexCoord1 />
        <Tangent />
       </Layout>
       <Data2>
{vdata}
       </Data2>
      </VertexBuffer>
      <IndexBuffer>
       <Data>{idata}</Data>
      </IndexBuffer>
     </Item>
    </Geometries>
   </Item>
  </DrawableModelsHigh>
  <Lights />
 </Item>
</DrawableDictionary>
""";
        // LoadXml throws if the generated text is not well-formed XML, so a malformed template
        // stops the bake here.
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        // A null result, or one of 32 bytes or fewer, is treated as a refused import.
        var ydd = CodeWalker.GameFiles.XmlMeta.GetYddData(doc, "");
        if (ydd == null || ydd.Length <= 32)
        {
            throw new InvalidDataException("CodeWalker refused to bake YDD from mesh XML.");
        }

        // The first four bytes must spell the ASCII characters RSC7.
        if (ydd[0] != (byte)'R' || ydd[1] != (byte)'S' || ydd[2] != (byte)'C' || ydd[3] != (byte)'7')
        {
            throw new InvalidDataException("Baked YDD is not RSC7.");
        }

        // Verify CodeWalker can load the bake before returning.
        var probe = new CodeWalker.GameFiles.YddFile();
        // Parsing the bytes back proves that CodeWalker can read its own output; a bake that
        // parses but yields no drawables is still rejected.
        probe.Load(ydd);
        if (probe.Drawables == null || probe.Drawables.Length <= 0)
        {
            throw new InvalidDataException("Baked YDD has no drawables after load.");
        }

        // Returns the bytes re-saved from the loaded object, falling back to the raw import bytes
        // only when Save returns null.
        return probe.Save() ?? ydd;
    }
}
