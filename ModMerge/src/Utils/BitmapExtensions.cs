using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace ModMerge.Utils
{
	public static class BitmapExtensions
	{
		/// <summary>
		/// Hands a GDI+ bitmap to WPF by way of a PNG in memory, which keeps its alpha channel.
		/// </summary>
		public static BitmapSource ToBitmapSource(this Bitmap bitmap)
		{
			using(var stream = new MemoryStream())
			{
				bitmap.Save(stream, ImageFormat.Png);
				stream.Position = 0;
				return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
			}
		}
	}
}
