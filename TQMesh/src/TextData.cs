/*
 * Wraps a section whose whole payload is ASCII text, with no length prefix or terminator; the
 * section frame supplies the length.
 */
namespace TQ.Mesh
{
    using System.IO;
    using System.Text;

    /// <summary>
    ///  A section that is simply an ASCII-text.
    /// </summary>
    public class TextData
    {
        public TextData(string text)
        {
            this.Text = text;
        }

        public string Text { get; set; }

        public static TextData Parse(byte[] buffer, int offset = 0, int length = -1)
        {
            // With a negative length, the text runs from offset to the end of buffer.
            if (length < 0)
            {
                length = buffer.Length - offset;
            }

            var stream = new MemoryStream(buffer, offset, length);

            return new TextData(Encoding.ASCII.GetString(stream.ToArray()));
        }

        public byte[] GetBytes()
        {
            return Encoding.ASCII.GetBytes(this.Text);
        }
    }
}
