// Stand-in for ManagedSquish, a C++/CLI wrapper that no package registry serves and that cannot
// load under Mono: only the members that Ablicht calls. The decoding is handed to BCnEncoder.Net.
using System;
using BCnEncoder.Decoder;
using BCnEncoder.Shared;

namespace ManagedSquish
{
    [Flags]
    public enum SquishFlags
    {
        Dxt1 = 1,
        Dxt3 = 2,
        Dxt5 = 4
    }

    public static class Squish
    {
        /// <summary>
        /// Decodes DXT blocks into width * height * 4 bytes in red, green, blue, alpha order.
        /// </summary>
        public static byte[] DecompressImage(byte[] data, int width, int height, SquishFlags flags)
        {
            CompressionFormat format;
            switch (flags)
            {
                case SquishFlags.Dxt1: format = CompressionFormat.Bc1WithAlpha; break;
                case SquishFlags.Dxt3: format = CompressionFormat.Bc2; break;
                case SquishFlags.Dxt5: format = CompressionFormat.Bc3; break;
                default: throw new ArgumentException("Unknown compression: " + flags, "flags");
            }
            var pixels = new BcDecoder().DecodeRaw(data, width, height, format);
            var result = new byte[pixels.Length * 4];
            for (var i = 0; i < pixels.Length; i++)
            {
                result[i * 4] = pixels[i].r;
                result[i * 4 + 1] = pixels[i].g;
                result[i * 4 + 2] = pixels[i].b;
                result[i * 4 + 3] = pixels[i].a;
            }
            return result;
        }
    }
}
