using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TQ.ArcLib
{
	/// <summary>
	/// Write Arc Files.
	/// </summary>
	public class ArcWriter
	{
		/// <summary>
		/// Table offsets are patched relative to this, so the archive may begin partway into the
		/// stream.
		/// </summary>
		private readonly long startPosition;
		/// <summary>
		/// Next free data position; each write seeks here first, so Destination.Position is not
		/// relied on.
		/// </summary>
		private long currentPosition;

		private readonly LinkedList<AssetInfo> fileInfos = new LinkedList<AssetInfo>();
		private readonly LinkedList<string>    fileNames = new LinkedList<string>();
		private readonly LinkedList<PartInfo>  partInfos = new LinkedList<PartInfo>();
		/// <param name="destination">Stream to write to, must support seeking.</param>
		/// <param name="header">How the resulting file's header should look. Is not validated against what <see cref="ArcReader"/> expects.</param>
		/// <param name="unknown1">Will be written into the resulting file. Unknown field, label and format is guesswork.</param>
		/// <param name="unknown2">Will be written into the resulting file. Unknown field, label and format is guesswork.</param>
		public ArcWriter(Stream destination, byte[] header,
			int unknown1, int unknown2)
		{
			Destination = destination;
			startPosition = Destination.Position;
			BinaryWriter info = new BinaryWriter(Destination);
			
			info.Write(header);
			info.Write(0);	//file count, later overwritten.
			info.Write(0);	//part count, later overwritten.
			info.Write(unknown1);
			info.Write(unknown2);	
			info.Write(0); //part info start, later overwritten.
			
			// Data starts 800 bytes after startPosition, leaving a gap after the 28-byte header.
			currentPosition = startPosition + 800;
		}

		/// <summary>
		/// Resulting archive is written here.
		/// </summary>
		public Stream Destination { get; private set; }

		/// <summary>
		/// Write data into the archive.
		/// </summary>
		/// <param name="name">Name used to identify the file.</param>
		/// <param name="data">Content to write.</param>
		/// <param name="storageType">Whether the data is stored as is or compressed in parts.</param>
		/// <param name="unknown1">Will be written into the resulting file. Unknown field, label and format is guesswork.</param>
		/// <param name="unknown2">Will be written into the resulting file. Unknown field, label and format is guesswork.</param>
		/// <param name="unknown3">Will be written into the resulting file. Unknown field, label and format is guesswork.</param>
		/// <param name="partSize">Uncompressed size of each compressed part.</param>
		/// <param name="compressionLevel">How hard the file should be compressed. Turn to 0 if you need maximised speed. Turn to 9 for maximum file size savings.</param>
		public void WriteFile(string name, byte[] data,
			AssetInfo.StorageType storageType = AssetInfo.StorageType.Uncompressed,
			int unknown1 = 0, int unknown2 = 0, int unknown3 = 0,
			int partSize = PartInfo.MaximumUncompressedSize, int compressionLevel = 1)
		{
			if(storageType == AssetInfo.StorageType.Uncompressed)
			{
				AssetInfo info = new AssetInfo {
					CompressedSize = data.Length,
					Offset = (int)currentPosition,
					PartCount = 1,
					RealSize = data.Length,
					Storage = storageType,
					Unknown1 = unknown1,
					Unknown2 = unknown2,
					Unknown3 = unknown3
				};
				WriteBytes(data);
				fileInfos.AddLast(info);
			}
			else
			{
				// Ceiling division: 600000 bytes at 0x40000 makes 3 parts, and empty data makes
				// none, leaving Offset at 0.
				int partCount  = (data.Length + partSize-1)/partSize;
				PartInfo[] parts = new PartInfo[partCount];
				// The file's parts are contiguous in the part table, and FirstPart indexes into
				// it.
				int firstPartOfFile = this.partInfos.Count;
				for(int i = 0 ; i < partCount; ++ i)
				{
					parts[i] = WritePart(data, i * partSize, partSize, compressionLevel);
				}
				foreach(var part in parts)
				{
					this.partInfos.AddLast(part);
				}
				AssetInfo info    = new AssetInfo {
					CompressedSize = parts.Select(x=>x.CompressedSize).Sum(),
					FirstPart = firstPartOfFile,
					Offset    = parts.Select(x=>x.Offset).FirstOrDefault(),
					PartCount = parts.Length,
					RealSize  = data.Length,
					Storage = storageType,
					Unknown1 = unknown1,
					Unknown2 = unknown2,
					Unknown3 = unknown3
				};
				fileInfos.AddLast(info);
			}
			fileNames.AddLast(name);
		}

		/// <summary>
		/// Returns the part's table entry; the parts are written back to back from currentPosition.
		/// </summary>
		private PartInfo WritePart(byte[] data, int offset, int maxPartSize, int compressionLevel = 1)
		{
			lock(Destination)
			{
				Destination.Seek(currentPosition, SeekOrigin.Begin);
				using(MemoryStream mem = new MemoryStream())
				using(zlib.ZOutputStream zout = new zlib.ZOutputStream(mem, compressionLevel))
				{
					// The last part is shortened to what remains, so 600000 bytes at 0x40000 gives
					// a final part of 75712.
					if(offset + maxPartSize > data.Length) maxPartSize = data.Length-offset;
					zout.Write(data, offset, maxPartSize);
					// finish() flushes the zlib trailer; without it the part would be incomplete.
					zout.finish();
					mem.Seek(0, SeekOrigin.Begin);
					mem.CopyTo(Destination);
					
				}
				PartInfo part     = new PartInfo();
				part.Offset       = (int)currentPosition;
				part.RealSize     = maxPartSize;
				// The stored size counts the zlib header and trailer bytes that the reader skips
				// or ignores.
				part.CompressedSize = (int)(this.Destination.Position - currentPosition);
				currentPosition   = this.Destination.Position;
				return part;
			}
		}

		private void WriteBytes(byte[] buffer)
		{
			lock(Destination)
			{
				Destination.Seek(currentPosition, SeekOrigin.Begin);
				Destination.Write(buffer, 0, buffer.Length);
				currentPosition = Destination.Position;
			}
		}

		/// <summary>
		/// Finishes writing the archive. Use before closing to write tables into archive.
		/// </summary>
		public void Finish()
		{
			lock(Destination)
			{
				// Offset 8 skips the 8 header bytes and lands on the file count; the header is
				// assumed to be 8 bytes long.
				Destination.Seek(startPosition + 8, SeekOrigin.Begin);
				BinaryWriter writer = new BinaryWriter(Destination);
				
				writer.Write(fileInfos.Count);
				writer.Write(partInfos.Count);
				// This skips unknown1 and unknown2 so their values stay as written.
				Destination.Seek(8, SeekOrigin.Current);
				writer.Write((int)currentPosition);
				// The fifth header value gets the name table start; offset 32 below then
				// overwrites it with the file table start.
				writer.Write((int)currentPosition + PartInfo.BinarySize*partInfos.Count);
				
				Destination.Seek(currentPosition, SeekOrigin.Begin);
				
				foreach(PartInfo info in partInfos)
				{
					info.WriteBinary(writer);
				}
				
				int stringOffset = 0;
				Encoding enc = Encoding.GetEncoding(1252);
				// Zip pairs names with entries by position, so both lists must keep the same order
				// and length.
				fileNames.Zip(fileInfos,
					(fileName,fileInfo)=>
					{
						byte[] bytes      = enc.GetBytes(fileName);
						fileInfo.NameOffset = stringOffset;
						fileInfo.NameLength = bytes.Length;
						writer.Write(bytes);
						// Names are zero-terminated on disk, but NameLength leaves the terminator
						// out, so each offset advances by length + 1.
						writer.Write((byte)0);
						stringOffset += bytes.Length + 1;
						return true;
					}).Count(); //enumerates the sequence to write the bytes.
				currentPosition = Destination.Position;
				
				// This overwrites the fifth header value with the file table start.
				Destination.Seek(startPosition + 32, SeekOrigin.Begin);
				writer.Write((int)currentPosition); //remember where AssetInfos start.
				Destination.Seek(currentPosition, SeekOrigin.Begin);
				
				// The file table comes last, after NameOffset and NameLength have been filled in
				// above.
				foreach(AssetInfo info in fileInfos)
				{
					info.WriteBinary(writer);
				}
			}
 		}

	}
}
