/*
 * Rewrites a vehicle shader's parameter block so that its livery sampler points at a sign texture.
 * Prepare copies the parameter and hash arrays into parallel lists. When the sampler is missing,
 * it renames the shader, inserts the sampler and two vector constants, then calls Relink. Relink
 * writes the lists back and recomputes the block's counts and per-parameter numbering. Shaders
 * that already have the sampler only get its texture replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CodeWalker.GameFiles;
using SharpDX;

namespace Belvonia.Tools.Core.Livery;

/// <summary>
/// ShaderFX param surgery for signs.
/// </summary>
internal static class LiveryShader
{
    private const ShaderParamNames LiverySampler = (ShaderParamNames)181641832;
    private const ShaderParamNames DiffuseSampler = unchecked((ShaderParamNames)(-715617540));
    private const ShaderParamNames LiverySpecMod = (ShaderParamNames)1788442252;
    private const ShaderParamNames SpecModAnchor = (ShaderParamNames)1002989215;
    private const ShaderParamNames LiveryColor = (ShaderParamNames)1577977996;
    private const ShaderParamNames ColorAnchor = (ShaderParamNames)408880252;

    /// <summary>Insert a constant vector param before `before` (or at the end when that's absent).</summary>
    private static void InsertVector(
        List<ShaderParameter> plist,
        List<MetaName> hlist,
        ShaderParamNames name,
        Vector4 value,
        ShaderParamNames before)
    {
        // Returns without change when the name is already present, so repeated calls never add a
        // duplicate.
        if (HasParam(hlist, name)) return;
        int index = IndexOf(hlist, before);
        // A missing anchor appends at the end; both lists get the same index so they stay
        // parallel.
        if (index < 0) index = plist.Count;
        plist.Insert(index, new ShaderParameter { DataType = 1, Data = value });
        hlist.Insert(index, (MetaName)(uint)name);
    }

    private static bool HasParam(List<MetaName> hlist, ShaderParamNames name) =>
        IndexOf(hlist, name) >= 0;

    /// <summary>
    /// Compares the raw uint values of the stored MetaName and the ShaderParamNames key.
    /// </summary>
    private static int IndexOf(List<MetaName> hlist, ShaderParamNames name) =>
        hlist.FindIndex(h => (uint)h == (uint)name);

    /// <summary>A named TextureBase as CodeWalker writes an external texture slot.</summary>
    private static TextureBase Named(string name)
    {
        // Registers the name in JenkIndex so its hash resolves back to text; the hash itself is
        // taken from the lower-cased name.
        JenkIndex.Ensure(name);
        return new TextureBase
        {
            Name = name,
            NameHash = JenkHash.GenHash(name.ToLowerInvariant()),
            Unknown_4h = 1,
            Unknown_30h = 1,
            Unknown_32h = 2,
        };
    }

    private static void Relink(ShaderFX shader, List<ShaderParameter> plist, List<MetaName> hlist)
    {
        shader.ParametersList ??= new ShaderParametersBlock();
        var psb = shader.ParametersList;
        psb.Owner = shader;
        psb.Parameters = plist.ToArray();
        psb.Hashes = hlist.ToArray();
        psb.Count = plist.Count;

        // Texture parameters store their list position plus two, so a sampler at index 3 gets 5.
        for (int i = 0; i < plist.Count; i++)
            if (plist[i].DataType == 0) plist[i].Unknown_1h = (byte)(i + 2);
        // Other parameters are numbered from the last one backwards, starting at 160 and advancing
        // by each one's DataType; two trailing vectors of type 1 get 160 and 161.
        int index = 160;
        for (int i = plist.Count - 1; i >= 0; i--)
        {
            if (plist[i].DataType == 0) continue;
            plist[i].Unknown_1h = (byte)index;
            index += plist[i].DataType;
        }
        shader.ParameterCount = (byte)psb.Count;
        shader.ParameterSize = psb.ParametersSize;
        shader.ParameterDataSize = psb.ParametersDataSize;
        shader.TextureParametersCount = psb.TextureParamsCount;
    }

    /// <summary>
    /// Point the shader's livery sampler at the sign texture. A shader without a livery
    /// sampler becomes vehicle_paint3 (or vehicle_paint3_enveff), gets the sampler right
    /// after its diffuse sampler (or after its last sampler) and the two livery constants
    /// where they are absent, and is relinked.
    ///
    /// sign: per-livery sign texture BASE NAME (no .dds).
    /// </summary>
    public static void Prepare(ShaderFX shader, string sign)
    {
        string name = LiveryEngine.ShaderName(shader);
        var plist = (shader.ParametersList?.Parameters ?? Array.Empty<ShaderParameter>()).ToList();
        var hlist = (shader.ParametersList?.Hashes ?? Array.Empty<MetaName>()).ToList();
        while (hlist.Count < plist.Count) hlist.Add((MetaName)0);     // defensive: blob/enum skew
        if (hlist.Count > plist.Count) hlist.RemoveRange(plist.Count, hlist.Count - plist.Count);
        int index;
        if (!HasParam(hlist, LiverySampler))
        {
            string target = name.Contains("enveff", StringComparison.OrdinalIgnoreCase)
                ? "vehicle_paint3_enveff"
                : "vehicle_paint3";
            shader.Name = (MetaHash)LiveryEngine.Hash(target);
            shader.FileName = (MetaHash)LiveryEngine.Hash(target + ".sps");
            int at = IndexOf(hlist, DiffuseSampler);
            // Without a diffuse sampler, the slot follows the last texture parameter; with
            // samplers at 0 and 1 that is 2, and with none it is 0.
            at = at >= 0 ? at + 1 : Math.Max(0, plist.FindLastIndex(p => p.DataType == 0) + 1);
            plist.Insert(at, new ShaderParameter { DataType = 0, Data = Named(sign) });
            hlist.Insert(at, (MetaName)(uint)LiverySampler);
            InsertVector(plist, hlist, LiverySpecMod, new Vector4(8f, 0f, 0f, 0f), SpecModAnchor);
            InsertVector(plist, hlist, LiveryColor, new Vector4(1f, 1f, 1f, 0f), ColorAnchor);
            Relink(shader, plist, hlist);
            return;
        }
        // An existing sampler keeps its position, so only its data is replaced and no relink is
        // needed.
        index = IndexOf(hlist, LiverySampler);
        plist[index].DataType = 0;
        plist[index].Data = Named(sign);
    }
}
