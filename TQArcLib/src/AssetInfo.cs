using System.IO;

namespace TQ.ArcLib
{
	/// <summary>
	/// A file in an .arc archive.
	/// </summary>
	public class AssetInfo
	{
		/// <summary>How this asset is stored in the archive.</summary>
		public enum StorageType:int
		{
			/// <summary>
			/// These numeric values are stored in the file; Compressed is 3, not 2.
			/// </summary>
			Uncompressed = 1,
			Compressed = 3
		}
		/// <summary>Defines how this asset is stored in the archive.</summary>
		/// <remarks>
		/// <see cref="StorageType.Compressed"/> stores the asset in compressed parts, <see cref="StorageType.Uncompressed"/> stores it as is.
		/// </remarks>
		public StorageType Storage   { get; set; }
		/// <summary>If <see cref="Storage"/> is <see cref="StorageType.Uncompressed"/>, <see cref="Offset"/> is an absolute offset into the stream. Otherwise, it is the offset of the first part.</summary>
		public int Offset { get; set; }
		/// <summary>The asset's size in the archive, this tells how many bytes to read.</summary>
		public int CompressedSize { get; set; }
		/// <summary>The size of the asset once decompressed. When <see cref="Storage"/> is <see cref="StorageType.Uncompressed"/>, this value is commonly identical to <see cref="CompressedSize"/>.</summary>
		public int RealSize   { get; set; }

		/// <summary>Unknown field, stored as is.</summary>
		public int Unknown1   { get; set; }
		/// <summary>Unknown field, stored as is.</summary>
		public int Unknown2   { get; set; }
		/// <summary>Unknown field, stored as is.</summary>
		public int Unknown3   { get; set; }
		/// <summary>How many <see cref="PartInfo"/> structures belong to this asset.</summary>
		public int PartCount  { get; set; }
		/// <summary>First part of this asset in the archive.</summary>
		public int FirstPart  { get; set; }
		/// <summary>Length of the name string.</summary>
		public int NameLength { get; set; }
		/// <summary>Offset to the name strings inside the archive.</summary>
		public int NameOffset { get; set; }

		/// <summary>44 bytes</summary>
		public const int BinarySize = 4*11;

		/// <summary>
		/// Writes the structure to the given output.
		/// </summary>
		/// <param name="writer">Where to write the structure as its <see cref="BinarySize"/> bytes long binary representation.</param>
		public void WriteBinary(BinaryWriter writer)
		{
			// This writes 11 ints, 44 bytes in all, in the order ArcReader.GetFileInfo reads them.
			writer.Write((int)this.Storage);
			writer.Write(this.Offset);
			writer.Write(this.CompressedSize);
			writer.Write(this.RealSize);
			writer.Write(this.Unknown1);
			writer.Write(this.Unknown2);
			writer.Write(this.Unknown3);
			writer.Write(this.PartCount);
			writer.Write(this.FirstPart);
			writer.Write(this.NameLength);
			writer.Write(this.NameOffset);
		}
	}
}
