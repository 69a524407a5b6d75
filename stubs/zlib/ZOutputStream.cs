// Stand-in for the zlib port's ZOutputStream, which no package registry serves: only the members
// that TQArcLib and TQArzLib call. It writes a real zlib stream (2-byte header, deflate data,
// Adler-32 trailer) through SharpZipLib and leaves the destination stream open.
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace zlib
{
    public class ZOutputStream : Stream
    {
        private readonly DeflaterOutputStream _deflater;

        public ZOutputStream(Stream output, int level)
        {
            _deflater = new DeflaterOutputStream(output, new Deflater(level)) { IsStreamOwner = false };
        }

        public override bool CanRead { get { return false; } }

        public override bool CanSeek { get { return false; } }

        public override bool CanWrite { get { return true; } }

        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _deflater.Write(buffer, offset, count);
        }

        /// <summary>
        /// Compresses what is left and writes the Adler-32 trailer.
        /// </summary>
        public void finish()
        {
            _deflater.Finish();
        }

        public override void Flush()
        {
            _deflater.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _deflater.Dispose();
            base.Dispose(disposing);
        }
    }
}
