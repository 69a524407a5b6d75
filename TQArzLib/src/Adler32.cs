/*
 * Computes the Adler-32 checksum that ArzWriter stores for the archive and each of its sections.
 */
namespace TQ.ArzLib
{
    /// <summary>
    /// Adler-32 checksum: http://en.wikipedia.org/wiki/Adler-32
    /// </summary>
    public class Adler32
    {
        public static uint Compute(byte[] data)
        {
            uint a = 1;
            uint b = 0;

            for (int i = 0; i < data.Length; ++i)
            {
                a = (a + data[i]) % 65521;
                b = (b + a) % 65521;
            }

            // b fills the high 16 bits and a the low 16 bits, so empty input returns 1.
            return (b << 16) | a;
        }
    }
}
