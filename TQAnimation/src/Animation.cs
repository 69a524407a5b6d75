/*
 * Reads and writes a binary animation: a fixed 4-byte header, then bone count, frame count and fps
 * as 32-bit ints at offsets 4, 8 and 12, then the bone records from offset 16, then ASCII
 * callback-point text filling the rest. Parse checks the header and the counts, hands the bone
 * region to BoneAnimation.Parse, which reads each bone's name and then its frames through
 * BoneAnimationFrame.Parse, and decodes whatever follows as callback text. GetBytes writes the
 * same layout in the same order. Every bone must carry the same number of frames, because the
 * header stores a single frame count.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace TQ.Animation
{
	public class Animation
	{
		private static readonly byte[] Header = new byte[] { 65, 78, 77, 2 };
		private const int BonecountOffset = 4;
		private const int FramecountOffset = 8;
		private const int FpsOffset = 12;
		private const int AnimationOffset = 16;
		
		public Animation(BoneAnimation[] boneAnimations, CallbackPoint[] callbackPoints, int fps = 30)
		{
			BoneAnimations = boneAnimations;
			CallbackPoints = callbackPoints;
			Fps = fps;
		}

		public int Fps { get; set; }

		public BoneAnimation[] BoneAnimations { get; set; }

		public CallbackPoint[] CallbackPoints { get; set; }

		public static Animation Parse(byte[] buffer, int offset = 0, int length = -1)
		{
			// Each header byte is compared at offset+i, and any mismatch throws; a buffer shorter
			// than the header fails with an index exception instead.
			if (Header.Where((t, i) => buffer[offset + i] != t).Any())
				throw new ArgumentException("File-header doesn't match!");
			var bonecnt = BitConverter.ToInt32(buffer, offset + BonecountOffset);
			var framecnt = BitConverter.ToInt32(buffer, offset + FramecountOffset);
			var fps = BitConverter.ToInt32(buffer, offset + FpsOffset);

			// A length of -1 means the animation runs from offset to the end of the buffer.
			if (length == -1)
				length = buffer.Length - offset;
			if (bonecnt < 0 || framecnt < 0)
				throw new ArgumentException("Bone- or frame-count is negative!");
			// Every bone needs at least its 4-byte name length plus framecnt frames of 56 bytes
			// each. For example, with 2 frames a bone needs at least 116 bytes, so 1000 available
			// bytes allow at most 8 bones. The long arithmetic keeps large counts from
			// overflowing, and minBoneLength is never below 4, so the division is safe from zero.
			var available = (long)length - AnimationOffset;
			var minBoneLength = sizeof(int) + (long)framecnt * BoneAnimationFrame.BinaryLength;
			if (available < 0 || bonecnt > available / minBoneLength)
				throw new ArgumentException("Bone- or frame-count exceeds the buffer size!");

			var boneanimations = BoneAnimation.Parse(framecnt, bonecnt, ref buffer, offset + AnimationOffset);

			// curpos is relative to offset; the bone records' summed lengths mark where the
			// callback text starts.
			var curpos = AnimationOffset + boneanimations.Sum(x => x.BinaryLength);

			// Every remaining byte up to length is decoded as ASCII, and only the recognised
			// CallbackPoint blocks are kept.
			var callbackpoints = CallbackPoint.ParseMany(
				Encoding.ASCII.GetString(buffer, offset + curpos, length - curpos));

			return new Animation(boneanimations, callbackpoints, fps);
		}

		public byte[] GetBytes()
		{
			var stream = new MemoryStream();
			stream.Write(Header, 0, Header.Length);

			var bonecount = BitConverter.GetBytes(BoneAnimations.Length);
			// Stays -1 when there are no bones, and 0 is then written as the frame count.
			var framecount = -1;
			// The first bone sets the frame count, and any later bone with a different count
			// aborts serialisation.
			foreach (var boneanimation in BoneAnimations)
			{
				if (framecount == -1)
					framecount = boneanimation.BoneAnimationFrames.Length;
				else if (boneanimation.BoneAnimationFrames.Length != framecount)
					throw new InvalidOperationException("Frame-counts don't match!");
			}
			var framectBytes = BitConverter.GetBytes(Math.Max(framecount, 0));
			var fpsBytes = BitConverter.GetBytes(Fps);
			
			stream.Write(bonecount, 0, bonecount.Length);
			stream.Write(framectBytes, 0, framectBytes.Length);
			stream.Write(fpsBytes, 0, fpsBytes.Length);
			
			foreach (var boneAnimation in BoneAnimations)
			{
				// Each bone is serialised into its own exactly sized array, because WriteBytes
				// expects room for BinaryLength bytes from its offset.
				var buffer = new byte[boneAnimation.BinaryLength];
				boneAnimation.WriteBytes(buffer);
				stream.Write(buffer, 0, buffer.Length);
			}

			// Callback blocks are appended back to back; each formatted block already ends with a
			// line break.
			foreach (var callbackBytes in CallbackPoints.Select(
				callbackpoint => Encoding.ASCII.GetBytes(callbackpoint.GetString())))
			{
				stream.Write(callbackBytes, 0, callbackBytes.Length);
			}

			return stream.ToArray();
		}
	}

	/// <summary>
	/// Holds one bone's name and its per-frame transforms.
	/// </summary>
	public class BoneAnimation
	{
		public BoneAnimation(string boneName, BoneAnimationFrame[] boneAnimationFrames)
		{
			BoneName = boneName;
			BoneAnimationFrames = boneAnimationFrames;
		}

		public string BoneName { get; set; }

		public BoneAnimationFrame[] BoneAnimationFrames { get; set; }

		/// <summary>
		/// Counts a 4-byte length prefix, the ASCII name bytes and 56 bytes per frame; a
		/// 5-character name with 3 frames gives 4 + 5 + 168 = 177.
		/// </summary>
		public int BinaryLength
		{
			get
			{
				return
					sizeof(int) + Encoding.ASCII.GetByteCount(BoneName) +
					BoneAnimationFrames.Length*BoneAnimationFrame.BinaryLength;
			}
		}

		/// <summary>
		/// The name has no terminator: its length prefix alone says where the frames begin.
		/// </summary>
		public static BoneAnimation Parse(int framecount, ref byte[] buffer, int offset = 0)
		{
			var boneNameLength = BitConverter.ToInt32(buffer, offset);
			var name = Encoding.ASCII.GetString(buffer, offset + sizeof (int), boneNameLength);
			var frames = BoneAnimationFrame.Parse(framecount, ref buffer, offset + sizeof (int) + boneNameLength);
			return new BoneAnimation(name, frames);
		}

		/// <summary>
		/// The caller must supply at least BinaryLength bytes from offset; the bounded stream
		/// writes the prefix and name, and each frame is written straight into the buffer at its
		/// own slot.
		/// </summary>
		public void WriteBytes(byte[] buffer, int offset = 0)
		{
			var name = Encoding.ASCII.GetBytes(BoneName);

			var stream = new MemoryStream(buffer, offset,
				sizeof (int) + name.Length + BoneAnimationFrames.Length*BoneAnimationFrame.BinaryLength, true);
			stream.Write(BitConverter.GetBytes(name.Length), 0, sizeof (int));
			stream.Write(name, 0, name.Length);

			for (var i = 0; i < BoneAnimationFrames.Length; i++)
			{
				BoneAnimationFrames[i].WriteBytes(buffer,
					offset + sizeof (int) + name.Length + i*BoneAnimationFrame.BinaryLength);
			}
		}

		public static BoneAnimation[] Parse(int framecount, int bonecount, ref byte[] buffer, int offset = 0)
		{
			// Each bone needs at least 4 bytes, which is a cheap check made before the array is
			// allocated.
			if (bonecount < 0 || (bonecount > 0 && (long)bonecount * sizeof(int) > (long)buffer.Length - offset))
				throw new ArgumentOutOfRangeException("bonecount", "bonecount exceeds the buffer size!");
			var ret = new BoneAnimation[bonecount];
			for (var i = 0; i < ret.Length; i++)
			{
				ret[i] = Parse(framecount, ref buffer, offset);
				// Each bone is variable-length, so the next one starts after this bone's computed
				// BinaryLength.
				offset += ret[i].BinaryLength;
			}
			return ret;
		}
	}
}
