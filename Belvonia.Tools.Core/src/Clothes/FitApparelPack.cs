/*
 * Turns a clothing request into every file a freemode add-on needs. Build normalizes the request,
 * derives the stream, meta and ymt names, and fills the shop and variation XML templates. It then
 * compiles the variation XML to binary through CodeWalker and writes a manifest that registers the
 * shop meta. Slug and the template builders are public and stateless, and Build calls them in that
 * order.
 */
using System.Text;
using System.Xml;
using CodeWalker.GameFiles;

namespace Belvonia.Tools.Core.Clothes;

/// <summary>
/// Build FiveM freemode clothing resources:
///   stream/{ped}_{collection}^{drawable}.ydd   (drawable mesh)
///   stream/{ped}_{collection}^{texture}.ytd    (texture)
///   {ped}_{collection}.meta → ShopPedApparel catalog (eCharacter, outfits, creature data)
///   {ped}_{collection}.ymt  → CPedVariationInfo without embedded textures
/// </summary>
public static class FitApparelPack
{
    /// <summary>
    /// The position of each key is the component index: Build picks it by clamped slot (0 to 11),
    /// and the same number becomes availComp's position and pedXml_compIdx.
    /// </summary>
    static readonly string[] CompKeys =
        { "head", "berd", "hair", "uppr", "lowr", "hand", "feet", "teef", "accs", "task", "decl", "jbib" };

    /// <summary>
    /// Parallel to PropKeys by index, 11 entries each: the slot that names the prop files in Build
    /// also picks the anchor name in BuildPropYmtXml.
    /// </summary>
    static readonly string[] PropAnchors =
    {
        "ANCHOR_HEAD", "ANCHOR_EYES", "ANCHOR_EARS", "ANCHOR_MOUTH", "ANCHOR_LEFT_HAND", "ANCHOR_RIGHT_HAND",
        "ANCHOR_LEFT_WRIST", "ANCHOR_RIGHT_WRIST", "ANCHOR_HIP", "ANCHOR_LEFT_FOOT", "ANCHOR_RIGHT_FOOT",
    };

    static readonly string[] PropKeys =
    {
        "p_head", "p_eyes", "p_ears", "p_mouth", "p_lhand", "p_rhand", "p_lwrist", "p_rwrist", "p_hip", "p_lfoot", "p_rfoot",
    };

    /// <summary>
    /// Keeps only lowercase ASCII letters, digits and underscores after lowercasing, so "My Coat
    /// 2!" becomes "mycoat2"; an input that leaves nothing falls back to a fixed default name.
    /// </summary>
    public static string Slug(string name)
    {
        var sb = new StringBuilder();
        foreach (char ch in (name ?? "").ToLowerInvariant())
            if (char.IsAsciiLetterLower(ch) || char.IsAsciiDigit(ch) || ch == '_')
                sb.Append(ch);
        var s = sb.ToString();
        if (s.Length == 0)
            s = "belvonia";
        // Prefixes a leading digit, so "123abc" becomes "c123abc", and then cuts the result to 40
        // characters.
        if (char.IsDigit(s[0]))
            s = "c" + s;
        return s.Length > 40 ? s[..40] : s;
    }

    public sealed record PackRequest(
        string Collection,
        string Gender,
        string Kind,
        int SlotIndex,
        int DrawableIndex,
        int TextureCount,
        string RaceSuffix,
        string ShopLabelEn);

    public sealed record PackFiles(
        string Collection,
        string PedModel,
        string FullDlcName,
        string StreamPrefix,
        string ShopMetaName,
        string ShopMetaXml,
        string YmtName,
        string YmtXml,
        byte[] YmtBinary,
        string DrawableStem,
        string TextureStem,
        string YddStreamName,
        string YtdStreamName,
        string FxManifest,
        IReadOnlyList<string> Notes);

    public static PackFiles Build(PackRequest req)
    {
        var c = Slug(req.Collection);
        var female = req.Gender.Equals("female", StringComparison.OrdinalIgnoreCase);
        var ped = female ? "mp_f_freemode_01" : "mp_m_freemode_01";
        var isProp = req.Kind.Equals("prop", StringComparison.OrdinalIgnoreCase);
        var notes = new List<string>();
        // The requested drawable only feeds the note, and negatives count as 0. Every pack is
        // written as drawable 000.
        var draw = Math.Max(0, req.DrawableIndex);
        if (draw != 0)
            notes.Add($"Drawable renumbered {draw:000} → 000 (addon packs must start at 000 with no gaps).");
        draw = 0;
        // Values below 1 become 1 and values above 26 become 26, so 40 yields 26 texture entries.
        var textureCount = Math.Clamp(req.TextureCount < 1 ? 1 : req.TextureCount, 1, 26);
        // Any suffix other than "u" or "r" falls back to "u". "r" selects outfit id 17 and texture
        // tag "whi", while "u" selects 1 and "uni".
        var race = (req.RaceSuffix ?? "u").Trim().ToLowerInvariant();
        var raceOk = race is "u" or "r";
        if (!raceOk)
            race = "u";
        var outfitId = race == "r" ? 17 : 1;
        var textureTag = race == "r" ? "whi" : "uni";

        string drawableStem;
        string textureStem;
        string streamPrefix;
        string fullDlcName;

        // Clamping to the table picked by Kind keeps the later index lookups in range, for example
        // slot 20 becomes 11 for a component and 10 for a prop.
        var slot = Math.Clamp(req.SlotIndex, 0, isProp ? PropKeys.Length - 1 : CompKeys.Length - 1);
        if (isProp)
        {
            var anchor = PropKeys[slot];
            drawableStem = $"{anchor}_{draw:000}";
            textureStem = $"{anchor}_diff_{draw:000}_a";
            streamPrefix = $"{ped}_p_{c}";
            fullDlcName = $"{ped}_p_{c}";
        }
        else
        {
            var comp = CompKeys[slot];
            drawableStem = $"{comp}_{draw:000}_{race}";
            textureStem = $"{comp}_diff_{draw:000}_a_{textureTag}";
            streamPrefix = $"{ped}_{c}";
            fullDlcName = $"{ped}_{c}";
        }

        // For a male "coat" pack in component slot 3 with race "u", this gives
        // mp_m_freemode_01_coat^uppr_000_u.ydd and mp_m_freemode_01_coat^uppr_diff_000_a_uni.ytd.
        // Props add "_p_" after the ped name.
        var ydd = $"{streamPrefix}^{drawableStem}.ydd";
        var ytd = $"{streamPrefix}^{textureStem}.ytd";
        var shopMetaName = $"{fullDlcName}.meta";
        var ymtName = $"{fullDlcName}.ymt";

        var metaXml = BuildShopMeta(ped, c, fullDlcName, female);
        // The component path passes outfitId as the propMask argument, and the prop path passes
        // the slot as the anchor id.
        var ymtXml = isProp
            ? BuildPropYmtXml(c, slot, draw, textureCount)
            : BuildComponentYmtXml(c, slot, draw, textureCount, outfitId);

        // Compilation runs before the notes and result are built, so an invalid compile throws and
        // no PackFiles is returned.
        var binary = CompileYmt(ymtXml);

        var fxManifest = BuildFxManifest(shopMetaName);

        notes.Add($"FiveM stream: stream/{ydd}");
        notes.Add($"FiveM texture: stream/{ytd}");
        notes.Add($"YMT binary RSC7 ({binary.Length} bytes) + ShopPedApparel meta ready.");

        return new PackFiles(
            c,
            ped,
            fullDlcName,
            streamPrefix,
            shopMetaName,
            metaXml,
            ymtName,
            ymtXml,
            binary,
            drawableStem,
            textureStem,
            ydd,
            ytd,
            fxManifest,
            notes);
    }

    /// <summary>
    /// The creature metadata name joins the gender tag and collection, for example
    /// mp_creaturemetadata_m_coat. The outfit, component and prop lists stay empty.
    /// </summary>
    public static string BuildShopMeta(string ped, string collection, string fullDlc, bool female)
    {
        var eChar = female ? "SCR_CHAR_MULTIPLAYER_F" : "SCR_CHAR_MULTIPLAYER";
        var tag = female ? "f" : "m";
        return $"""
<?xml version="1.0" encoding="UTF-8"?>
<ShopPedApparel>
  <pedName>{ped}</pedName>
  <dlcName>{collection}</dlcName>
  <fullDlcName>{fullDlc}</fullDlcName>
  <eCharacter>{eChar}</eCharacter>
  <creatureMetaData>mp_creaturemetadata_{tag}_{collection}</creatureMetaData>
  <pedOutfits />
  <pedComponents />
  <pedProps />
</ShopPedApparel>
""";
    }

    /// <summary>
    /// The same shop meta name appears both in the files block and as the
    /// SHOP_PED_APPAREL_META_FILE data file entry.
    /// </summary>
    public static string BuildFxManifest(string shopMetaName)
    {
        return "fx_version 'cerulean'\n" +
               "game 'gta5'\n" +
               "\n" +
               "name 'belvonia_fit_clothing'\n" +
               "author 'Belvonia Fit'\n" +
               "description 'FiveM freemode clothing addon from Belvonia Fit'\n" +
               "version '1.0.0'\n" +
               "\n" +
               "files {\n" +
               "  '" + shopMetaName + "',\n" +
               "}\n" +
               "\n" +
               "data_file 'SHOP_PED_APPAREL_META_FILE' '" + shopMetaName + "'\n";
    }

    /// <summary>No embedded textures — engine loads paired .ytd by name.</summary>
    public static string BuildComponentYmtXml(string collection, int compIdx, int drawIdx, int texCount, int propMask)
    {
        // All 12 slots start at 255, and only the chosen slot becomes 0, so compIdx 3 yields "255
        // 255 255 0 255 255 255 255 255 255 255 255". compIdx must be 0 to 11 or the assignment
        // throws.
        var comps = Enumerable.Repeat(255, 12).ToArray();
        comps[compIdx] = 0;
        var texItems = new StringBuilder();
        for (var i = 0; i < texCount; i++)
            texItems.AppendLine("      <Item>\r\n       <texId value=\"0\" />\r\n       <distribution value=\"255\" />\r\n      </Item>");

        return $"""
<?xml version="1.0" encoding="UTF-8"?>
<CPedVariationInfo name="{collection}">
 <bHasTexVariations value="false" />
 <bHasDrawblVariations value="false" />
 <bHasLowLODs value="false" />
 <bIsSuperLOD value="false" />
 <availComp>{string.Join(' ', comps)}</availComp>
 <aComponentData3 itemType="CPVComponentData">
  <Item>
   <numAvailTex value="{texCount}" />
   <aDrawblData3 itemType="CPVDrawblData">
    <Item>
     <propMask value="{propMask}" />
     <numAlternatives value="0" />
     <aTexData itemType="CPVTextureData">
{texItems.ToString().TrimEnd()}
     </aTexData>
     <clothData>
      <ownsCloth value="false" />
     </clothData>
    </Item>
   </aDrawblData3>
  </Item>
 </aComponentData3>
 <aSelectionSets itemType="CPedSelectionSet" />
 <compInfos itemType="CComponentInfo">
  <Item>
   <pedXml_audioID>none</pedXml_audioID>
   <pedXml_audioID2>none</pedXml_audioID2>
   <pedXml_expressionMods>0 0 0 0 0</pedXml_expressionMods>
   <flags value="0" />
   <inclusions>0</inclusions>
   <exclusions>0</exclusions>
   <pedXml_vfxComps>PV_COMP_HEAD</pedXml_vfxComps>
   <pedXml_flags value="0" />
   <pedXml_compIdx value="{compIdx}" />
   <pedXml_drawblIdx value="{drawIdx}" />
  </Item>
 </compInfos>
 <propInfo>
  <numAvailProps value="0" />
  <aPropMetaData itemType="CPedPropMetaData" />
  <aAnchors itemType="CAnchorProps" />
 </propInfo>
 <dlcName>{collection}</dlcName>
</CPedVariationInfo>
""";
    }

    /// <summary>
    /// Produces an empty component section and exactly one prop entry. Its texture entries are
    /// numbered 0 to texCount minus 1, and the anchor's props count equals texCount.
    /// </summary>
    public static string BuildPropYmtXml(string collection, int anchorId, int propId, int texCount)
    {
        // Clamped again here because this method is public and can be called without Build's slot
        // clamp.
        var anchor = PropAnchors[Math.Clamp(anchorId, 0, PropAnchors.Length - 1)];
        var texItems = new StringBuilder();
        for (var i = 0; i < texCount; i++)
            texItems.AppendLine(
                $"     <Item>\r\n      <inclusions>0</inclusions>\r\n      <exclusions>0</exclusions>\r\n      <texId value=\"{i}\" />\r\n      <inclusionId value=\"0\" />\r\n      <exclusionId value=\"0\" />\r\n      <distribution value=\"255\" />\r\n     </Item>");

        // Anchor 0 receives its own flag value and expression values, and every other anchor
        // shares the second pair.
        var propFlags = anchorId == 0 ? 0x10021 : 0x10000;
        var expr = anchorId == 0 ? "-0.5 0 0 0 0" : "0 0 0 0 0";

        return $"""
<?xml version="1.0" encoding="UTF-8"?>
<CPedVariationInfo name="{collection}">
 <bHasTexVariations value="false" />
 <bHasDrawblVariations value="false" />
 <bHasLowLODs value="false" />
 <bIsSuperLOD value="false" />
 <availComp>255 255 255 255 255 255 255 255 255 255 255 255</availComp>
 <aComponentData3 itemType="CPVComponentData" />
 <aSelectionSets itemType="CPedSelectionSet" />
 <compInfos itemType="CComponentInfo" />
 <propInfo>
  <numAvailProps value="1" />
  <aPropMetaData itemType="CPedPropMetaData">
   <Item>
    <audioId>none</audioId>
    <expressionMods>{expr}</expressionMods>
    <texData itemType="CPedPropTexData">
{texItems.ToString().TrimEnd()}
    </texData>
    <renderFlags />
    <propFlags value="{propFlags.ToString(System.Globalization.CultureInfo.InvariantCulture)}" />
    <flags value="0" />
    <anchorId value="{anchorId}" />
    <propId value="{propId}" />
    <stickyness value="0" />
   </Item>
  </aPropMetaData>
  <aAnchors itemType="CAnchorProps">
   <Item>
    <props>{texCount}</props>
    <anchor>{anchor}</anchor>
   </Item>
  </aAnchors>
 </propInfo>
 <dlcName>{collection}</dlcName>
</CPedVariationInfo>
""";
    }

    /// <summary>
    /// LoadXml throws on malformed XML before CodeWalker sees it.
    /// </summary>
    public static byte[] CompileYmt(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        // XmlMeta turns the CPedVariationInfo XML into its RSC resource bytes.
        var data = XmlMeta.GetData(doc, MetaFormat.RSC, "");
        // A null result or one of 16 bytes or fewer counts as a failed compile.
        if (data is null || data.Length <= 16)
            throw new InvalidDataException("CodeWalker failed to compile clothing YMT (empty RSC).");
        // The output must begin with the ASCII magic "RSC7", or it is rejected instead of
        // returned.
        if (data[0] != (byte)'R' || data[1] != (byte)'S' || data[2] != (byte)'C' || data[3] != (byte)'7')
            throw new InvalidDataException("Compiled YMT is not RSC7 — refuse to ship broken meta.");
        return data;
    }
}
