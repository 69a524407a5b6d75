/*
 * Represents one bone's transform for one frame as 14 floats: a 3-value offset, a 4-value first
 * rotation, a 3-value scale and a 4-value second rotation, in that order. The named properties
 * read and write slots of the Values array directly. Parse reads the floats from 56 consecutive
 * bytes, and WriteBytes writes them back in the same index order, so a round trip keeps the
 * layout.
 */
using System;
using System.IO;
using System.Linq;

namespace TQ.Animation
{
	public class BoneAnimationFrame
	{
		/// <summary>
		/// 14 floats of 4 bytes each give 56 bytes per frame.
		/// </summary>
		public const int BinaryLength = 14*sizeof(float);

		public float[] Values { get; set; }

		public float OffsetX { get { return Values[0]; } set { Values[0] = value; } }
		public float OffsetY { get { return Values[1]; } set { Values[1] = value; } }
		public float OffsetZ { get { return Values[2]; } set { Values[2] = value; } }
		public float Rotation1X { get { return Values[3]; } set { Values[3] = value; } }
		public float Rotation1Y { get { return Values[4]; } set { Values[4] = value; } }
		public float Rotation1Z { get { return Values[5]; } set { Values[5] = value; } }
		public float Rotation1W { get { return Values[6]; } set { Values[6] = value; } }
		public float ScaleX { get { return Values[7]; } set { Values[7] = value; } }
		public float ScaleY { get { return Values[8]; } set { Values[8] = value; } }
		public float ScaleZ { get { return Values[9]; } set { Values[9] = value; } }
		public float Rotation2X { get { return Values[10]; } set { Values[10] = value; } }
		public float Rotation2Y { get { return Values[11]; } set { Values[11] = value; } }
		public float Rotation2Z { get { return Values[12]; } set { Values[12] = value; } }
		public float Rotation2W { get { return Values[13]; } set { Values[13] = value; } }

		public BoneAnimationFrame()
			: this(new float[] { 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 0, 0, 0, 1 })
		{
		}

		public BoneAnimationFrame(float[] values)
		{
			if (values.Length != 14)
				throw new Exception("Frame length mismatch! (Must be 14.)");

			// The array is stored by reference, so the property setters also change the caller's
			// array.
			Values = values;
		}

		public static BoneAnimationFrame Parse(ref byte[] buffer, int offset = 0)
		{
			if (offset < 0)
				throw new ArgumentOutOfRangeException("offset", "offset was < 0!");
			// Both this check and the offset check run before any read, so a short buffer throws
			// an argument exception rather than an index error.
			if (buffer.Length < offset + BinaryLength)
				throw new ArgumentException("Buffer is too short!", "buffer");

			var floats = new float[14];
			for (var i = 0; i < floats.Length; i++)
			{
				// Float i is read from offset + 4i.
				floats[i] = BitConverter.ToSingle(buffer, i*sizeof (float) + offset);
			}

			return new BoneAnimationFrame(floats);
		}

		public void WriteBytes(byte[] buffer, int offset = 0)
		{
			// The stream is limited to this frame's 56-byte slice of the buffer.
			var stream = new MemoryStream(buffer, offset, BinaryLength, true);
			foreach (var floatbytes in Values.Select(value => BitConverter.GetBytes(value)))
			{
				stream.Write(floatbytes, 0, sizeof (float));
			}
		}

		public static BoneAnimationFrame[] Parse(int framecount, ref byte[] buffer, int offset = 0)
		{
			// The long product keeps huge frame counts from overflowing; zero frames returns an
			// empty array whatever the buffer holds.
			if (framecount < 0 || (framecount > 0 && (long)framecount * BinaryLength > (long)buffer.Length - offset))
				throw new ArgumentOutOfRangeException("framecount", "framecount exceeds the buffer size!");
			var ret = new BoneAnimationFrame[framecount];
			for (var i = 0; i < ret.Length; i++)
			{
				ret[i] = Parse(ref buffer, offset + BinaryLength*i);
			}
			return ret;
		}
	}
}
