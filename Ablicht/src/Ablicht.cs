/*
 * Decodes DXT1, DXT3 or DXT5 compressed image data into uncompressed pixel bytes with libsquish,
 * swapping channels when BGRA is requested. Decompress forwards to DecompressInCurrentThread,
 * which maps the format to squish flags, decompresses, reorders and checks the pixel type.
 */
using System;
using OpenTK.Graphics.OpenGL;
using ManagedSquish;

public static class Ablicht {
	public static byte[] Decompress(PixelInternalFormat sourceFormat, int width, int height, byte[] data, PixelFormat targetFormat, PixelType targetType) {
		return DecompressInCurrentThread(sourceFormat, width, height, data, targetFormat, targetType);
	}

	public static byte[] DecompressInCurrentThread(PixelInternalFormat sourceFormat, int width, int height, byte[] data, PixelFormat targetFormat, PixelType targetType) {
		SquishFlags squishFlags;
		// Only the three S3TC RGBA formats are accepted; any other source format throws before
		// decompressing.
		switch (sourceFormat) {
			case PixelInternalFormat.CompressedRgbaS3tcDxt1Ext: squishFlags = SquishFlags.Dxt1; break;
			case PixelInternalFormat.CompressedRgbaS3tcDxt3Ext: squishFlags = SquishFlags.Dxt3; break;
			case PixelInternalFormat.CompressedRgbaS3tcDxt5Ext: squishFlags = SquishFlags.Dxt5; break;
			default: throw new NotImplementedException();
		}
		byte[] decompressedTempData = Squish.DecompressImage(data, width, height, squishFlags);

		if (targetFormat == PixelFormat.RgbaInteger) {
			// Nothing to do
		} else if (targetFormat == PixelFormat.BgraInteger) {
			// Swap Red and Blue
			for (var i = 0; i < decompressedTempData.Length; i += 4) {
				// Steps four bytes per pixel, swapping bytes 0 and 2: R,G,B,A becomes B,G,R,A.
				var temp = decompressedTempData[i];
				decompressedTempData[i] = decompressedTempData[i + 2];
				decompressedTempData[i + 2] = temp;
			}
		}

		// Runs after decompression, so an unsupported type throws only once that work is done.
		switch (targetType) {
			case PixelType.UnsignedInt8888:
				// Nothing to do
				break;
			default: throw new NotImplementedException();
		}

		return decompressedTempData;
	}
}
