// Stand-in for the BCnEncoder.Net.ImageSharp package, which no registry here serves: the one member
// the code calls, handing the pixels on to BCnEncoder.Net's own span overload.
using System.IO;
using BCnEncoder.Encoder;
using BCnEncoder.Shared;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace BCnEncoder.ImageSharp
{
    public static class BcEncoderExtensions
    {
        public static void EncodeToStream(this BcEncoder encoder, Image<Rgba32> image, Stream outputStream)
        {
            var pixels = new byte[image.Width * image.Height * 4];
            image.CopyPixelDataTo(pixels);
            encoder.EncodeToStream(pixels, image.Width, image.Height, PixelFormat.Rgba32, outputStream);
        }
    }
}
