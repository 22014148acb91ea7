/*
 * Loads an image in full, converts it to 32-bit BGRA if needed, copies every pixel into a buffer
 * and returns one pixel's coordinates and channel values as text.
 */
using System;
using System.Windows.Media.Imaging;

namespace OpenBveTextureTools
{
	public static class PixelInspector
	{
		public static string GetPixel(string fileName, int x, int y)
		{
			BitmapImage bitmap = new BitmapImage();
			bitmap.BeginInit();
			bitmap.CacheOption = BitmapCacheOption.OnLoad;
			bitmap.UriSource = new Uri(fileName);
			bitmap.EndInit();

			BitmapSource source = bitmap;

			if (source.Format != System.Windows.Media.PixelFormats.Bgra32)
			{
				source = new FormatConvertedBitmap(
					source,
					System.Windows.Media.PixelFormats.Bgra32,
					null,
					0);
			}

			int stride = source.PixelWidth * 4;
			byte[] pixels = new byte[stride * source.PixelHeight];
			source.CopyPixels(pixels, stride, 0);

			// Rows are width×4 bytes, so pixel (2,1) in a 10-wide image starts at byte 1×40+8=48,
			// stored as B, G, R, A.
			int index = y * stride + x * 4;

			byte b = pixels[index];
			byte g = pixels[index + 1];
			byte r = pixels[index + 2];
			byte a = pixels[index + 3];

			return $"X={x} Y={y}\nR={r} G={g} B={b} A={a}";
		}
	}
}
