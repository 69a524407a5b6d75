using System.IO;

namespace TQ.ArcLib
{
	/// <summary>
	/// Represents one block in an .arc-archive, as used by <see cref="ArcReader"/> and <see cref="AssetInfo"/>.
	/// </summary>
	/// <remarks>
	/// Compressed assets are divided into multiple blocks.
	/// </remarks>
	public class PartInfo
	{
		/// <summary>
		/// Size of this structure as stored in the archive.
		/// </summary>
		public const int BinarySize = 4*3;
		/// <summary>
		/// Largest uncompressed size of a block.
		/// </summary>
		public const int MaximumUncompressedSize = 0x40000;
		
		/// <summary>Absolute offset to the the data's block in the archive.</summary>
		public int Offset     {get;set;}
		/// <summary>Size of the block in the archive.</summary>
		public int CompressedSize{get;set;}
		/// <summary>Size of the block once fully decompressed.</summary>
		public int RealSize   {get;set;}
		
		/// <summary>
		/// Writes the structure to the given output.
		/// </summary>
		/// <param name="writer">Where to write the structure as its <see cref="BinarySize"/> bytes long binary representation.</param>
		public void WriteBinary(BinaryWriter writer)
		{
			// The field order must match the reads in ArcReader.GetPartInfo.
			writer.Write(this.Offset);
			writer.Write(this.CompressedSize);
			writer.Write(this.RealSize);
		}
	}
}
