// Plain stand-in for the XNA Framework 3.1 graphics API, which no package registry serves: only the
// members that XNALoader calls. There is no device; Texture2D.FromFile decodes the image file with
// StbImageSharp and keeps its pixels at the file's own size.
using System;
using System.IO;
using StbImageSharp;

namespace Microsoft.Xna.Framework.Graphics
{
    public enum DeviceType
    {
        NullReference
    }

    public enum TextureUsage
    {
        None
    }

    public enum SurfaceFormat
    {
        Color
    }

    public enum FilterOptions
    {
        None
    }

    public class GraphicsAdapter
    {
        private static readonly GraphicsAdapter _defaultAdapter = new GraphicsAdapter();

        public static GraphicsAdapter DefaultAdapter { get { return _defaultAdapter; } }
    }

    public class PresentationParameters
    {
    }

    public class GraphicsDevice : IDisposable
    {
        /// <summary>
        /// The constructor ignores every argument and creates no device, unlike XNA, where it
        /// creates a graphics device on the adapter.
        /// </summary>
        public GraphicsDevice(GraphicsAdapter adapter, DeviceType deviceType, IntPtr renderWindowHandle,
            PresentationParameters presentationParameters)
        {
        }

        public void Dispose()
        {
        }
    }

    public struct TextureCreationParameters
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Depth { get; set; }
        public int MipLevels { get; set; }
        public TextureUsage TextureUsage { get; set; }
        public SurfaceFormat Format { get; set; }
        public FilterOptions Filter { get; set; }
        public FilterOptions MipFilter { get; set; }
    }

    public struct Color
    {
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public byte A { get; set; }
    }

    public class Texture2D : IDisposable
    {
        private Color[] _pixels;

        private Texture2D(int width, int height, Color[] pixels)
        {
            Width = width;
            Height = height;
            _pixels = pixels;
        }

        public int Width { get; private set; }

        public int Height { get; private set; }

        /// <summary>
        /// The device and the creation parameters are ignored here, unlike XNA, which creates the
        /// texture on that device from those parameters.
        /// </summary>
        public static Texture2D FromFile(GraphicsDevice graphicsDevice, Stream textureStream,
            TextureCreationParameters creationParameters)
        {
            var image = ImageResult.FromStream(textureStream, ColorComponents.RedGreenBlueAlpha);
            var pixels = new Color[image.Width * image.Height];
            for (var i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color
                {
                    R = image.Data[i * 4],
                    G = image.Data[i * 4 + 1],
                    B = image.Data[i * 4 + 2],
                    A = image.Data[i * 4 + 3]
                };
            }
            return new Texture2D(image.Width, image.Height, pixels);
        }

        public void GetData<T>(T[] data) where T : struct
        {
            Array.Copy(_pixels, data, data.Length);
        }

        public void Dispose()
        {
            _pixels = null;
        }
    }
}
