using System;
using System.Linq;
using OpenTK.Graphics.OpenGL;
using Xunit;

namespace Tests
{
    public class DxtTests
    {
        // A DXT colour block: red (0xF800) and blue (0x001F) as end points, pixel 0 taking index 1
        // and every other pixel index 0.
        static readonly byte[] RedBlueBlock = { 0x00, 0xF8, 0x1F, 0x00, 0x01, 0x00, 0x00, 0x00 };

        static byte[] Pixel(byte[] pixels, int index)
        {
            return pixels.Skip(index * 4).Take(4).ToArray();
        }

        [Fact]
        public void Dxt1DecodesColoursAndItsOneBitAlpha()
        {
            var pixels = Ablicht.Decompress(PixelInternalFormat.CompressedRgbaS3tcDxt1Ext, 4, 4, RedBlueBlock, PixelFormat.RgbaInteger, PixelType.UnsignedInt8888);

            Assert.Equal(64, pixels.Length);
            Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(pixels, 0));
            Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(pixels, 15));

            // With the smaller colour first the block has three colours, and index 3 is transparent.
            var transparent = Ablicht.Decompress(PixelInternalFormat.CompressedRgbaS3tcDxt1Ext, 4, 4,
                new byte[] { 0x1F, 0x00, 0x00, 0xF8, 0x03, 0x00, 0x00, 0x00 }, PixelFormat.RgbaInteger, PixelType.UnsignedInt8888);

            Assert.Equal(0, Pixel(transparent, 0)[3]);
            Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(transparent, 1));
        }

        [Fact]
        public void Dxt5DecodesAlphaAndBgraSwapsRedAndBlue()
        {
            // Alpha end points 255 and 0, pixel 0 taking alpha index 1, then the colour block.
            var block = new byte[] { 255, 0, 0x01, 0, 0, 0, 0, 0 }.Concat(RedBlueBlock).ToArray();

            var pixels = Ablicht.Decompress(PixelInternalFormat.CompressedRgbaS3tcDxt5Ext, 4, 4, block, PixelFormat.BgraInteger, PixelType.UnsignedInt8888);

            Assert.Equal(new byte[] { 255, 0, 0, 0 }, Pixel(pixels, 0));
            Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(pixels, 1));
        }

        [Fact]
        public void UnsupportedFormatsThrow()
        {
            Assert.Throws<NotImplementedException>(() => Ablicht.Decompress(PixelInternalFormat.Rgba, 4, 4, RedBlueBlock, PixelFormat.RgbaInteger, PixelType.UnsignedInt8888));
            Assert.Throws<NotImplementedException>(() => Ablicht.Decompress(PixelInternalFormat.CompressedRgbaS3tcDxt1Ext, 4, 4, RedBlueBlock, PixelFormat.RgbaInteger, PixelType.UnsignedByte));
        }
    }
}
