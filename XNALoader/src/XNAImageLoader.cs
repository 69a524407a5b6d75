/*
 * Decodes an image stream into a WPF bitmap by loading it as an XNA texture, reading its pixels as
 * XNA colors, repacking them into BGRA bytes and wrapping those in a BitmapSource. The graphics
 * device and the texture are only needed while decoding and are disposed before the bitmap is
 * returned.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace XNALoader
{
    public static class XNAImageLoader
    {
        public static ImageSource LoadImage(Stream stream)
        {
            // Texture2D.FromFile needs a graphics device, so a null-reference device is created.
            var gd = new GraphicsDevice(
                GraphicsAdapter.DefaultAdapter,
                DeviceType.NullReference,
                IntPtr.Zero,
                new PresentationParameters());

            // A single mip level means GetData below reads only the full-size image, so width
            // times height Color elements fill it exactly.
            var textureParams = new TextureCreationParameters()
            {
                Width = -1,
                Height = -1,
                Depth = 1,
                TextureUsage = TextureUsage.None,
                Format = SurfaceFormat.Color,
                Filter = FilterOptions.None,
                MipFilter = FilterOptions.None,
                MipLevels = 1
            };

            var texture2D = Texture2D.FromFile(gd, stream, textureParams);

            var data = new Microsoft.Xna.Framework.Graphics.Color[texture2D.Width * texture2D.Height];

            texture2D.GetData<Microsoft.Xna.Framework.Graphics.Color>(data);

            int bytesPerPixel = 4; // Xna要素が4バイトなのでこれは固定
            int stride = texture2D.Width * bytesPerPixel;

            var rawData = new byte[data.Length * bytesPerPixel];

            for (int i = 0; i < data.Length; ++i)
            {
                // Channels are written in B, G, R, A order to match Bgra32; for example, pixel 2
                // fills bytes 8 to 11.
                rawData[i * bytesPerPixel + 0] = data[i].B;
                rawData[i * bytesPerPixel + 1] = data[i].G;
                rawData[i * bytesPerPixel + 2] = data[i].R;
                rawData[i * bytesPerPixel + 3] = data[i].A;
            }
            // Bgra32 is not indexed, so no palette is passed, and the rows are packed with no
            // padding.
            var image = BitmapSource.Create(texture2D.Width, texture2D.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, rawData, stride);
            // The pixels are copied out, so the texture and the device are released here.
            texture2D.Dispose();
            gd.Dispose();
            return image;
        }
    }
}
