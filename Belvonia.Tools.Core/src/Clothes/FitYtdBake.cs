/*
 * Produces a game texture-dictionary binary holding one diffuse texture. Container creation, image
 * import and serialisation are left to YtdEngine, called in a fixed Create, Add, Commit order on
 * one YtdFile. A flat grey 64×64 PNG can also be generated and passed in as image bytes.
 */
namespace Belvonia.Tools.Core.Clothes;

using System;
using System.IO;
using SixLabors.ImageSharp;

/// <summary>
/// Diffuse-only YTD bake via <c>YtdEngine</c>.
/// Embeds as <c>{name}.ytd</c>.
/// </summary>
public static class FitYtdBake
{
    public static byte[] BakeDiffuse(string textureName, byte[] imageBytes, string imageFileName = "diff.png")
    {
        if (string.IsNullOrWhiteSpace(textureName))
        {
            throw new ArgumentException("Texture name required.");
        }

        // More than 16 bytes are required, and a null array is rejected before YtdEngine sees it.
        if (imageBytes == null || imageBytes.Length <= 16)
        {
            throw new InvalidDataException("Texture image is empty.");
        }

        // The trimmed name serves as both the dictionary file name and the texture name, e.g. "
        // belt " gives "belt.ytd".
        var name = textureName.Trim();
        CodeWalker.GameFiles.YtdFile file = YtdEngine.Create(name + ".ytd");
        YtdEngine.Add(
            file,
            imageBytes,
            string.IsNullOrWhiteSpace(imageFileName) ? name + ".png" : imageFileName,
            name,
            null,
            "Diffuse",
            true,
            true);

        // The committed bytes are returned unchanged, with no reload check like the one the
        // drawable bake does.
        return YtdEngine.Commit(file);
    }

    /// <summary>
    /// 64×64 solid grey PNG placeholder.
    /// </summary>
    public static byte[] PlaceholderPng()
    {
        // Every pixel is mid-grey, with RGB 128 and alpha 255, so the image is fully opaque.
        using var img = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(
            64,
            64,
            new SixLabors.ImageSharp.PixelFormats.Rgba32(128, 128, 128, 255));
        using var ms = new MemoryStream();
        img.SaveAsPng(ms);
        return ms.ToArray();
    }
}
