// Stand-in for the Windows Runtime's Windows.Graphics.Imaging namespace: images are decoded by StbImageSharp and
// encoded by StbImageWriteSharp (JPEG, PNG and BMP; GIF and TIFF are written as PNG), with an area-averaging scaler
// for BitmapTransform and the EXIF orientation of JPEG files. Pixels are held as straight RGBA, 8 bits a channel.
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using StbImageSharp;
using StbImageWriteSharp;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
	public enum BitmapPixelFormat { Rgba8 = 30, Bgra8 = 87 }
	public enum BitmapAlphaMode { Premultiplied = 0, Straight = 1, Ignore = 2 }
	public enum BitmapInterpolationMode { Fant = 3 }
	public enum ExifOrientationMode { IgnoreExifOrientation = 0, RespectExifOrientation = 1 }
	public enum ColorManagementMode { DoNotColorManage = 0, ColorManageToSRgb = 1 }

	public sealed class BitmapTransform
	{
		// 0 keeps the image's own width or height.
		public uint ScaledWidth { get; set; }
		public uint ScaledHeight { get; set; }
		public BitmapInterpolationMode InterpolationMode { get; set; }
	}

	public sealed class PixelDataProvider
	{
		byte[] pixels;

		internal PixelDataProvider (byte[] pixels)
		{
			this.pixels = pixels;
		}

		public byte[] DetachPixelData ()
		{
			byte[] result = pixels;
			pixels = null;
			return result;
		}
	}

	public sealed class BitmapDecoder
	{
		internal readonly byte[] Pixels;
		internal readonly Guid EncoderId;
		readonly int orientation;

		BitmapDecoder (byte[] data)
		{
			ImageResult image;
			try
			{
				image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
			}
			catch (Exception e)
			{
				// WINCODEC_ERR_COMPONENTNOTFOUND: no decoder knows the format.
				throw new Exception("No imaging component was found for this image.", e) { HResult = unchecked((int)0x88982F50) };
			}
			Pixels = image.Data;
			PixelWidth = (uint)image.Width;
			PixelHeight = (uint)image.Height;
			bool hasAlpha = image.SourceComp == StbImageSharp.ColorComponents.RedGreenBlueAlpha || image.SourceComp == StbImageSharp.ColorComponents.GreyAlpha;
			BitmapAlphaMode = hasAlpha ? BitmapAlphaMode.Straight : BitmapAlphaMode.Ignore;
			EncoderId = data[0] == 0xFF ? BitmapEncoder.JpegEncoderId : data[0] == 'B' ? BitmapEncoder.BmpEncoderId : data[0] == 'G' ? BitmapEncoder.GifEncoderId : BitmapEncoder.PngEncoderId;
			orientation = ExifOrientation(data);
		}

		public uint PixelWidth { get; }
		public uint PixelHeight { get; }
		public uint OrientedPixelWidth { get { return orientation >= 5 ? PixelHeight : PixelWidth; } }
		public uint OrientedPixelHeight { get { return orientation >= 5 ? PixelWidth : PixelHeight; } }
		/// <summary>
		/// Always 96 in this stub, whatever the file holds; the Windows decoder reports the
		/// horizontal and vertical resolution stored in the image.
		/// </summary>
		public double DpiX { get { return 96; } }
		public double DpiY { get { return 96; } }
		/// <summary>
		/// Always Rgba8 here, since the pixels are kept as RGBA; the Windows decoder reports the
		/// pixel format the frame is actually stored in.
		/// </summary>
		public BitmapPixelFormat BitmapPixelFormat { get { return BitmapPixelFormat.Rgba8; } }
		public BitmapAlphaMode BitmapAlphaMode { get; }

		// Decodes the whole stream, from its start.
		public static IAsyncOperation<BitmapDecoder> CreateAsync (IRandomAccessStream stream)
		{
			return AsyncInfo.Run(token => Task.Run(() =>
			{
				Stream source = stream.AsStream();
				var data = new MemoryStream();
				source.Position = 0;
				source.CopyTo(data);
				return new BitmapDecoder(data.ToArray());
			}, token));
		}

		public IAsyncOperation<PixelDataProvider> GetPixelDataAsync ()
		{
			return GetPixelDataAsync(BitmapPixelFormat, BitmapAlphaMode, new BitmapTransform(), ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
		}

		// Scales the stored image, then turns it as its EXIF orientation says, then converts it to the format asked.
		public IAsyncOperation<PixelDataProvider> GetPixelDataAsync (BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode)
		{
			return AsyncInfo.Run(token => Task.Run(() =>
			{
				int width = transform.ScaledWidth != 0 ? (int)transform.ScaledWidth : (int)PixelWidth;
				int height = transform.ScaledHeight != 0 ? (int)transform.ScaledHeight : (int)PixelHeight;
				byte[] pixels = PixelWork.Scale(Pixels, (int)PixelWidth, (int)PixelHeight, width, height);
				if (exifOrientationMode == ExifOrientationMode.RespectExifOrientation)
					pixels = PixelWork.Orient(pixels, width, height, orientation);
				// The colorManagementMode argument is ignored in this stub, so no colour
				// conversion happens; on Windows, ColorManageToSRgb converts the pixels to sRGB.
				return new PixelDataProvider(PixelWork.FromRgba(pixels, pixelFormat, alphaMode));
			}, token));
		}

		// The Orientation tag (0x0112) of a JPEG's EXIF block, 1 (as stored) when there is none.
		static int ExifOrientation (byte[] data)
		{
			try
			{
				if (data[0] != 0xFF || data[1] != 0xD8) return 1;
				int at = 2;
				while (data[at] == 0xFF && data[at + 1] != 0xDA)
				{
					int length = (data[at + 2] << 8) | data[at + 3];
					if (data[at + 1] == 0xE1 && data[at + 4] == 'E' && data[at + 5] == 'x' && data[at + 6] == 'i' && data[at + 7] == 'f')
					{
						int tiff = at + 10;
						bool intel = data[tiff] == 'I';
						Func<int, int> u16 = o => intel ? data[o] | (data[o + 1] << 8) : (data[o] << 8) | data[o + 1];
						int ifd = tiff + (intel ? u16(tiff + 4) | (u16(tiff + 6) << 16) : (u16(tiff + 4) << 16) | u16(tiff + 6));
						for (int i = 0, count = u16(ifd); i < count; i++)
						{
							int entry = ifd + 2 + i * 12;
							if (u16(entry) == 0x0112)
							{
								int value = u16(entry + 8);
								return value >= 1 && value <= 8 ? value : 1;
							}
						}
						return 1;
					}
					at += 2 + length;
				}
			}
			catch (IndexOutOfRangeException)
			{
			}
			return 1;
		}
	}

	public sealed class BitmapEncoder
	{
		// The ids of the Windows encoders.
		public static Guid BmpEncoderId { get { return new Guid("69be8bb4-d66d-47c8-865a-ed1589433782"); } }
		public static Guid PngEncoderId { get { return new Guid("27949969-876a-41d7-9447-568f6a35a4dc"); } }
		public static Guid JpegEncoderId { get { return new Guid("1a34f5c1-4a5a-46dc-b644-1f4567e7a676"); } }
		public static Guid GifEncoderId { get { return new Guid("114f5598-0b22-40a0-86a1-c83ea495adbd"); } }
		public static Guid TiffEncoderId { get { return new Guid("0131be10-2001-4c5f-a9b0-cc88fab64ce8"); } }

		readonly Guid encoderId;
		readonly IRandomAccessStream stream;
		readonly ulong start;
		byte[] pixels;
		int width, height;

		BitmapEncoder (Guid encoderId, IRandomAccessStream stream)
		{
			if (encoderId != BmpEncoderId && encoderId != PngEncoderId && encoderId != JpegEncoderId && encoderId != GifEncoderId && encoderId != TiffEncoderId)
				throw new ArgumentException("Unknown encoder id " + encoderId, nameof(encoderId));
			this.encoderId = encoderId;
			this.stream = stream;
			start = stream.Position;
		}

		public BitmapTransform BitmapTransform { get; } = new BitmapTransform();
		/// <summary>
		/// Setting this has no effect in this stub, where no thumbnail is ever written; the Windows
		/// encoder writes one into the file when the format supports it.
		/// </summary>
		public bool IsThumbnailGenerated { get; set; }

		public static IAsyncOperation<BitmapEncoder> CreateAsync (Guid encoderId, IRandomAccessStream stream)
		{
			return AsyncInfo.Run(token => Task.Run(() => new BitmapEncoder(encoderId, stream)));
		}

		// An encoder of the decoder's format that holds the decoder's pixels.
		public static IAsyncOperation<BitmapEncoder> CreateForTranscodingAsync (IRandomAccessStream stream, BitmapDecoder bitmapDecoder)
		{
			return AsyncInfo.Run(token => Task.Run(() => new BitmapEncoder(bitmapDecoder.EncoderId, stream)
			{
				pixels = bitmapDecoder.Pixels,
				width = (int)bitmapDecoder.PixelWidth,
				height = (int)bitmapDecoder.PixelHeight,
			}));
		}

		/// <summary>
		/// The dpiX and dpiY arguments are ignored in this stub; the Windows encoder stores them in
		/// the written file.
		/// </summary>
		public void SetPixelData (BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, uint width, uint height, double dpiX, double dpiY, byte[] pixels)
		{
			if (width == 0 || height == 0 || pixels == null || (long)pixels.Length < (long)width * height * 4)
				throw new ArgumentException("The pixel data does not fill " + width + "x" + height + ".");
			this.pixels = PixelWork.ToRgba(pixels, (int)(width * height), pixelFormat, alphaMode);
			this.width = (int)width;
			this.height = (int)height;
		}

		// Writes the image (scaled by BitmapTransform) at the position the stream had when the encoder was made.
		public IAsyncAction FlushAsync ()
		{
			return AsyncInfo.Run(token => Task.Run(() =>
			{
				if (pixels == null) throw new InvalidOperationException("No pixel data was set.");
				int newWidth = BitmapTransform.ScaledWidth != 0 ? (int)BitmapTransform.ScaledWidth : width;
				int newHeight = BitmapTransform.ScaledHeight != 0 ? (int)BitmapTransform.ScaledHeight : height;
				byte[] image = PixelWork.Scale(pixels, width, height, newWidth, newHeight);
				var encoded = new MemoryStream();
				var writer = new ImageWriter();
				if (encoderId == JpegEncoderId)
					writer.WriteJpg(image, newWidth, newHeight, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, encoded, 90);
				else if (encoderId == BmpEncoderId)
					writer.WriteBmp(image, newWidth, newHeight, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, encoded);
				else
					writer.WritePng(image, newWidth, newHeight, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, encoded);
				Stream output = stream.AsStream();
				output.Position = (long)start;
				encoded.Position = 0;
				encoded.CopyTo(output);
				output.Flush();
			}, token));
		}
	}

	// The pixel work shared by the decoder and the encoder, on straight RGBA.
	static class PixelWork
	{
		// Each target pixel is the average of the source pixels it covers (at least one), which shrinks smoothly and
		// enlarges as nearest neighbour.
		internal static byte[] Scale (byte[] source, int width, int height, int newWidth, int newHeight)
		{
			if (newWidth == width && newHeight == height) return (byte[])source.Clone();
			byte[] result = new byte[newWidth * newHeight * 4];
			var sum = new long[4];
			for (int y = 0; y < newHeight; y++)
			{
				int y0 = (int)((long)y * height / newHeight);
				int y1 = Math.Max(y0 + 1, (int)((long)(y + 1) * height / newHeight));
				for (int x = 0; x < newWidth; x++)
				{
					int x0 = (int)((long)x * width / newWidth);
					int x1 = Math.Max(x0 + 1, (int)((long)(x + 1) * width / newWidth));
					Array.Clear(sum);
					for (int sy = y0; sy < y1; sy++)
						for (int at = (sy * width + x0) * 4, end = (sy * width + x1) * 4; at < end; at += 4)
						{
							sum[0] += source[at];
							sum[1] += source[at + 1];
							sum[2] += source[at + 2];
							sum[3] += source[at + 3];
						}
					long count = (long)(y1 - y0) * (x1 - x0);
					int to = (y * newWidth + x) * 4;
					for (int c = 0; c < 4; c++)
						result[to + c] = (byte)((sum[c] + count / 2) / count);
				}
			}
			return result;
		}

		// Turns the image as EXIF orientation 1..8 says: 2-4 mirror or turn it half round, 5-8 swap its sides.
		internal static byte[] Orient (byte[] source, int width, int height, int orientation)
		{
			if (orientation <= 1) return source;
			bool swap = orientation >= 5;
			int newWidth = swap ? height : width, newHeight = swap ? width : height;
			byte[] result = new byte[source.Length];
			for (int y = 0; y < newHeight; y++)
				for (int x = 0; x < newWidth; x++)
				{
					int sx, sy;
					switch (orientation)
					{
						case 2: sx = width - 1 - x; sy = y; break;
						case 3: sx = width - 1 - x; sy = height - 1 - y; break;
						case 4: sx = x; sy = height - 1 - y; break;
						case 5: sx = y; sy = x; break;
						case 6: sx = y; sy = height - 1 - x; break;
						case 7: sx = width - 1 - y; sy = height - 1 - x; break;
						default: sx = width - 1 - y; sy = x; break;
					}
					global::System.Buffer.BlockCopy(source, (sy * width + sx) * 4, result, (y * newWidth + x) * 4, 4);
				}
			return result;
		}

		internal static byte[] FromRgba (byte[] rgba, BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode)
		{
			CheckFormat(pixelFormat);
			byte[] result = (byte[])rgba.Clone();
			for (int at = 0; at < result.Length; at += 4)
			{
				if (pixelFormat == BitmapPixelFormat.Bgra8)
				{
					result[at] = rgba[at + 2];
					result[at + 2] = rgba[at];
				}
				if (alphaMode == BitmapAlphaMode.Ignore)
					result[at + 3] = 255;
				else if (alphaMode == BitmapAlphaMode.Premultiplied)
					for (int c = 0; c < 3; c++)
						result[at + c] = (byte)((result[at + c] * result[at + 3] + 127) / 255);
			}
			return result;
		}

		internal static byte[] ToRgba (byte[] pixels, int count, BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode)
		{
			CheckFormat(pixelFormat);
			byte[] result = new byte[count * 4];
			global::System.Buffer.BlockCopy(pixels, 0, result, 0, result.Length);
			for (int at = 0; at < result.Length; at += 4)
			{
				if (pixelFormat == BitmapPixelFormat.Bgra8)
				{
					result[at] = pixels[at + 2];
					result[at + 2] = pixels[at];
				}
				byte alpha = result[at + 3];
				if (alphaMode == BitmapAlphaMode.Ignore)
					result[at + 3] = 255;
				else if (alphaMode == BitmapAlphaMode.Premultiplied && alpha != 0)
					for (int c = 0; c < 3; c++)
						result[at + c] = (byte)Math.Min(255, (result[at + c] * 255 + alpha / 2) / alpha);
			}
			return result;
		}

		static void CheckFormat (BitmapPixelFormat pixelFormat)
		{
			if (pixelFormat != BitmapPixelFormat.Rgba8 && pixelFormat != BitmapPixelFormat.Bgra8)
				throw new NotSupportedException("Pixel format " + pixelFormat + " is not supported by the imaging stand-in.");
		}
	}
}
