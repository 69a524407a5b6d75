using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TQ.ArcLib
{
	/// <summary>
	/// Read Arc Files.
	/// </summary>
	/// <remarks>
	/// Supports both compressed and uncompressed entries inside an archive.
	/// </remarks>
	public class ArcReader : IDisposable
	{
		/// <summary>
		/// Create an ArcReader over an archive in a stream.
		/// </summary>
		/// <param name="source">A Stream that must support reading and seeking.</param>
		public ArcReader (Stream source)
		{
			// Every table is reached by absolute seeks, so a forward-only or write-only stream
			// cannot be read.
			if(!source.CanSeek || !source.CanRead)
			{
				throw new ArgumentException("Stream must support reading and seeking!");
			}
			Source = source;
			// The header is read from position 0 regardless of where the caller left the stream.
			Source.Seek(0, SeekOrigin.Begin);
			BinaryReader reader = new BinaryReader(Source);
			// Fixed header layout: 8 header bytes, then five 32-bit values, 28 bytes in all, read
			// in this order.
			Header        = reader.ReadBytes(8);
			FileCount     = reader.ReadInt32();
			PartCount     = reader.ReadInt32();
			Unknown1      = reader.ReadInt32();
			Unknown2      = reader.ReadInt32();
			PartInfoOffset= reader.ReadInt32();
			// Sizes are checked in long arithmetic so that, say, 200000000 parts times 12 cannot
			// wrap past int and slip inside the stream length.
			if(FileCount < 0 || PartCount < 0 || PartInfoOffset < 0
				|| PartInfoOffset + PartInfo.BinarySize * (long)PartCount > Source.Length
				|| AssetInfo.BinarySize * (long)FileCount > Source.Length)
			{
				throw new InvalidDataException("Archive tables lie outside the stream.");
			}
			// Names follow the part table directly; with PartInfoOffset 1000 and 3 parts they
			// start at 1036.
			StringOffset   = PartInfoOffset + PartInfo.BinarySize * PartCount;
			// The file table fills the last 44 * FileCount bytes; a 10000-byte stream with 5 files
			// puts it at 9780.
			FileInfoOffset = (int)Source.Length - AssetInfo.BinarySize * FileCount;
		}
		/// <summary>
		/// The actual (seekable) stream that contains the archive data.
		/// </summary>
		public Stream Source { get; private set; }
		/// <summary>
		/// Indicates wether <see cref="Source"/> should be left open when <see cref="ArcReader"/> is disposed.
		/// </summary>
		public bool LeaveOpen { get; set; }
		/// <summary>
		/// Archive header.
		/// </summary>
		public byte[]  Header { get; private set; }
		/// <summary>
		/// Count of files in the archive.
		/// </summary>
		public int  FileCount { get; private set; }
		/// <summary>
		/// Count of individual data parts in the archive.
		/// </summary>
		public int  PartCount { get; private set; }
		/// <summary>
		/// Unknown 32-bit field.
		/// </summary>
		public int  Unknown1  { get; private set; }
		/// <summary>
		/// Unknown 32-bit field.
		/// </summary>
		public int  Unknown2  { get; private set; }
		/// <summary>
		/// Final absolute offset of Part entries in the Arc.
		/// </summary>
		public int PartInfoOffset  { get; private set; }
		/// <summary>
		/// Start of the string table for file names.
		/// </summary>
		public int StringOffset   { get; private set; }
		/// <summary>
		/// Start of the table holding information on files stored in the archive.
		/// </summary>
		public int FileInfoOffset  { get; private set; }

		/// <summary>
		/// Read the information about individual parts from the archive.
		/// </summary>
		/// <returns>The information in the order of appearance in the file.</returns>
		public IEnumerable<PartInfo> GetPartInfo()
		{
			BinaryReader reader = new BinaryReader(Source);
			for(int i = 0; i < PartCount; ++i)
			{
				PartInfo part;
				// Seek and read must stay together under the lock, since other readers move the
				// same stream position between yields.
				lock(Source) {
				// Each pass seeks afresh because a consumer of the iterator may read other data
				// from Source between items.
				Source.Seek(PartInfoOffset + i*PartInfo.BinarySize, SeekOrigin.Begin);
				part = new PartInfo{
					Offset         = reader.ReadInt32(),
					CompressedSize = reader.ReadInt32(),
					RealSize       = reader.ReadInt32()};
				}
				yield return part;
			}
		}
		/// <summary>
		/// Read the information about stored files from the archive.
		/// </summary>
		/// <returns>Each file's stored information in the archive's order.</returns>
		public IEnumerable<AssetInfo> GetFileInfo()
		{
			BinaryReader reader = new BinaryReader(Source);
			for(int i = 0; i < FileCount; ++i)
			{
				AssetInfo asset;
				lock(Source) {
				// Records are 44 bytes apart, matching AssetInfo.BinarySize.
				Source.Seek(FileInfoOffset + i*AssetInfo.BinarySize, SeekOrigin.Begin);
				asset = new AssetInfo{
					Storage        = (AssetInfo.StorageType)reader.ReadInt32(),
					Offset         = reader.ReadInt32(),
					CompressedSize = reader.ReadInt32(),
					RealSize       = reader.ReadInt32(),
					Unknown1       = reader.ReadInt32(),
					Unknown2       = reader.ReadInt32(),
					Unknown3       = reader.ReadInt32(),
					PartCount      = reader.ReadInt32(),
					FirstPart      = reader.ReadInt32(),
					NameLength     = reader.ReadInt32(),
					NameOffset     = reader.ReadInt32()};
				}
				yield return asset;
			}
		}

		/// <param name="offset">Offset into the string table of an entry's name string.</param>
		/// <param name="length">Length of the entry's name string.</param>
		/// <returns>The name using Windows 1252 encoding.</returns>
		public string GetString(int offset, int length)
		{
			lock(Source) {
			// The table start is widened to long so that a large name offset is range-checked
			// instead of overflowing.
			CheckRange((long)StringOffset + offset, length);
			Source.Seek(StringOffset+offset, SeekOrigin.Begin);
			BinaryReader reader = new BinaryReader(Source);
			return Encoding.GetEncoding(1252).GetString(reader.ReadBytes(length));
			}
		}

		/// <param name="fileInfo">Information from <seealso cref="GetFileInfo"/> on the entry to get.</param>
		/// <returns>The entry's content.</returns>
		public byte[] GetBytes(AssetInfo fileInfo)
		{
			// Uncompressed entries are a single span at Offset and never touch the part table.
			if( fileInfo.Storage == AssetInfo.StorageType.Uncompressed )
			{
				return GetBytes(fileInfo.Offset, fileInfo.RealSize);
			}
			// FirstPart plus PartCount is summed as long so a huge count cannot wrap and pass the
			// PartCount check.
			if(fileInfo.RealSize < 0 || fileInfo.PartCount < 0 || fileInfo.FirstPart < 0
				|| (long)fileInfo.FirstPart + fileInfo.PartCount > PartCount)
			{
				throw new InvalidDataException("Entry refers to data outside the archive.");
			}
			// The initial capacity is capped at one block's size so a bogus RealSize cannot force
			// a huge allocation up front.
			MemoryStream mem = new MemoryStream(Math.Min(fileInfo.RealSize, PartInfo.MaximumUncompressedSize));
			BinaryWriter writer = new BinaryWriter(mem);
			for(int i = 0; i < fileInfo.PartCount; ++i)
			{
				writer.Write(GetPart(fileInfo.FirstPart + i));
				// Stopping as soon as output exceeds RealSize bounds memory when parts decode
				// larger than the entry claims.
				if(mem.Length > fileInfo.RealSize)
				{
					throw new Exception("Buffer length mismatch.");
				}
			}
			// Fewer bytes than RealSize, for example from truncated parts, is rejected as well.
			if(mem.Length != fileInfo.RealSize) //shouldn't happen.
			{
				throw new Exception("Buffer length mismatch.");
			}
			return mem.ToArray();
		}

		/// <summary>
		/// Read information on an entry's individual part.
		/// </summary>
		/// <param name="index">Index of the part to read information from.</param>
		/// <returns>Information on the part.</returns>
		public PartInfo GetPartInfo(int index)
		{
			if(index < 0 || index >= PartCount)
			{
				throw new ArgumentOutOfRangeException("index");
			}
			BinaryReader reader = new BinaryReader(Source);
			lock(Source)
			{
				Source.Seek(PartInfoOffset + index*PartInfo.BinarySize, SeekOrigin.Begin);
				return new PartInfo{
					Offset         = reader.ReadInt32(),
					CompressedSize = reader.ReadInt32(),
					RealSize       = reader.ReadInt32()};
			}
		}
		/// <summary>Gets the decompressed content of an entry's part.</summary>
		/// <param name="index">Index of the part to read.</param>
		/// <returns>Decompressed content.</returns>
		public byte[] GetPart(int index)
		{
			return GetPart( GetPartInfo(index) );
		}
		/// <summary>Gets the decompressed content of given part.</summary>
		/// <param name="partInfo">Metadata of wanted part.</param>
		/// <returns>Decompressed content of the part.</returns>
		public byte[] GetPart(PartInfo partInfo)
		{
			lock(Source)
			{
			if(partInfo.RealSize < 0)
			{
				throw new InvalidDataException("Invalid part size.");
			}
			// Only the two skipped bytes are checked; the deflate data after them is bounded by
			// RealSize when reading.
			CheckRange(partInfo.Offset, 2);
			Source.Seek(partInfo.Offset, SeekOrigin.Begin);
			// The two skipped bytes are the zlib header, which DeflateStream does not accept, so
			// raw deflate starts after them.
			Source.Seek(2, SeekOrigin.Current);
			// The DeflateStream is not disposed, because disposing it would close Source.
			DeflateStream ds = new DeflateStream( Source, CompressionMode.Decompress);
			MemoryStream mem = new MemoryStream(Math.Min(partInfo.RealSize, PartInfo.MaximumUncompressedSize));
			byte[] buffer = new byte[1024];
			int remaining = partInfo.RealSize;
			// Each read is capped at the bytes still owed, so output never exceeds RealSize even
			// when the stream holds more.
			for(int count = 0; remaining > 0 && 0 < (count = ds.Read(buffer, 0, Math.Min(buffer.Length, remaining))); )
			{			
				mem.Write(buffer, 0, count);		
				remaining -= count;
			}
			// A single extra byte left over after RealSize bytes means the part is longer than
			// declared.
			if(remaining == 0 && ds.Read(buffer, 0, 1) > 0)
			{
				throw new InvalidDataException("Part decompresses beyond its declared size.");
			}
			return mem.ToArray();
			}
		}
		/// <summary>Read a chunk directly from the Arc archive.</summary>
		/// <remarks>Used internally.</remarks>
		/// <param name="offset">Archive-relative offset to read from.</param>
		/// <param name="count">Count of bytes to read.</param>
		/// <returns>Bytes at given offset with given length.</returns>
		public byte[] GetBytes(int offset, int count)
		{
			lock(Source)
			{
				CheckRange(offset, count);
				Source.Seek(offset, SeekOrigin.Begin);
				return new BinaryReader(Source).ReadBytes(count);
			}
		}
		private void CheckRange(long offset, long count)
		{
			// Offsets are taken as long so offset + count cannot wrap around.
			if(offset < 0 || count < 0 || offset + count > Source.Length)
			{
				throw new InvalidDataException("Range lies outside the archive.");
			}
		}
		/// <summary>
		/// Closes <see cref="Source"/> unless <see cref="LeaveOpen"/> is set.
		/// </summary>
		public void Dispose()
		{
			if(!LeaveOpen && Source != null)
			{
				Source.Close();
			}
			GC.SuppressFinalize(this);
		}
		~ArcReader()
		{
			// Without Dispose, the finalizer closes Source, and only when the caller has not asked
			// to keep it open.
			if(!LeaveOpen && Source != null)
			{
				Source.Close();
			}
		}
	}
}
