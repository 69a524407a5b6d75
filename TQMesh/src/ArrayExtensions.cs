/*
 * Serializes arrays of mesh records into the byte blocks that Mesh.GetBytes places inside
 * sections. Each overload asks every element for its own bytes and joins them in array order.
 * Every overload except the draw-call one writes a 32-bit element count first, which is the count
 * the matching ParseMany reads back.
 */
namespace TQ.Mesh
{
    using System.IO;
    using System.Linq;

    internal static class ArrayExtensions
    {
        public static byte[] GetBytes(this Hitbox[] hitboxes)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);

            writer.Write(hitboxes.Length);
            writer.Write(hitboxes.SelectMany(x => x.GetBytes()).ToArray());

            return stream.ToArray();
        }

        public static byte[] GetBytes(this Bone[] bones)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);

            writer.Write(bones.Length);
            writer.Write(bones.SelectMany(x => x.GetBytes()).ToArray());

            return stream.ToArray();
        }

        public static byte[] GetBytes(this Shader[] shaders)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);

            writer.Write(shaders.Length);
            writer.Write(shaders.SelectMany(x => x.GetBytes()).ToArray());

            return stream.ToArray();
        }

        /// <summary>
        /// No count is written here, because the draw-call count already sits in the triangle
        /// section header that Mesh.BytesFromTrianglesAndDrawCalls writes before these bytes.
        /// </summary>
        public static byte[] GetBytes(this DrawCall[] drawCalls)
        {
            return drawCalls.SelectMany(x => x.GetBytes()).ToArray();
        }

        public static byte[] GetBytes(this ShaderParameter[] shaderParameters)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);

            writer.Write(shaderParameters.Length);
            writer.Write(shaderParameters.SelectMany(x => x.GetBytes()).ToArray());

            return stream.ToArray();
        }
    }
}
