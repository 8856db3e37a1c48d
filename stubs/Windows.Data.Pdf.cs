// Stand-in for the Windows Runtime's Windows.Data.Pdf namespace: page count and page boxes are read by
// iTextSharp.LGPLv2.Core (in DIPs, 96 a inch, from the PDF's points, 72 a inch); page pictures are drawn by PDFium
// through PDFtoImage, as PNG, or as JPEG when the options ask for the JPEG encoder.
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using iTextSharp.text.pdf;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

#pragma warning disable CA1416 // PDFtoImage marks its calls as supported on Linux, Windows, macOS and mobiles only.

namespace Windows.Data.Pdf
{
	public sealed class PdfDocument
	{
		readonly PdfPage[] pages;

		PdfDocument (byte[] data)
		{
			var reader = new PdfReader(data);
			try
			{
				pages = new PdfPage[reader.NumberOfPages];
				for (int i = 0; i < pages.Length; i++)
					pages[i] = new PdfPage(data, reader, i);
			}
			finally
			{
				reader.Close();
			}
		}

		public uint PageCount { get { return (uint)pages.Length; } }

		public PdfPage GetPage (uint pageIndex)
		{
			if (pageIndex >= pages.Length) throw new ArgumentException("The document has no page " + pageIndex + ".", nameof(pageIndex));
			return pages[pageIndex];
		}

		public static IAsyncOperation<PdfDocument> LoadFromFileAsync (IStorageFile file)
		{
			return AsyncInfo.Run(token => Task.Run(() => new PdfDocument(File.ReadAllBytes(file.Path)), token));
		}	}

	public sealed class PdfPage : IDisposable
	{
		// PDFium is not safe for two threads at once.
		static readonly object renderLock = new object();
		readonly byte[] document;

		internal PdfPage (byte[] document, PdfReader reader, int index)
		{
			this.document = document;
			Index = (uint)index;
			int number = index + 1;
			// Boxes that a page leaves out fall back as the PDF specification says: crop to media, the others to crop.
			iTextSharp.text.Rectangle media = reader.GetBoxSize(number, "media") ?? reader.GetPageSize(number);
			iTextSharp.text.Rectangle crop = reader.GetCropBox(number) ?? media;
			Dimensions = new PdfPageDimensions
			{
				CropBox = ToDips(crop),
				BleedBox = ToDips(reader.GetBoxSize(number, "bleed") ?? crop),
			};
			// The size is the crop box as shown, turned by the page's rotation.
			Rect shown = Dimensions.CropBox;
			Size = reader.GetPageRotation(number) % 180 == 0 ? new Size(shown.Width, shown.Height) : new Size(shown.Height, shown.Width);
		}

		public uint Index { get; }
		public Size Size { get; }
		public PdfPageDimensions Dimensions { get; }

		public IAsyncAction RenderToStreamAsync (IRandomAccessStream outputStream)
		{
			return RenderToStreamAsync(outputStream, new PdfPageRenderOptions());
		}

		// Draws the page at its size in DIPs, or at the destination width and/or height (one alone keeps the page's
		// aspect ratio). The picture is written at the stream's position, and the stream is left at the picture's start.
		public IAsyncAction RenderToStreamAsync (IRandomAccessStream outputStream, PdfPageRenderOptions options)
		{
			return AsyncInfo.Run(token => Task.Run(() =>
			{
				int? width = options.DestinationWidth != 0 ? (int)options.DestinationWidth : null;
				int? height = options.DestinationHeight != 0 ? (int)options.DestinationHeight : null;
				if (width == null && height == null) width = Math.Max(1, (int)Math.Round(Size.Width));
				var renderOptions = new PDFtoImage.RenderOptions(Dpi: 96, Width: width, Height: height, WithAspectRatio: width == null || height == null);
				var picture = new MemoryStream();
				lock (renderLock)
				{
					if (options.BitmapEncoderId == BitmapEncoder.JpegEncoderId)
						PDFtoImage.Conversion.SaveJpeg(picture, document, (int)Index, null, renderOptions);
					else
						PDFtoImage.Conversion.SavePng(picture, document, (int)Index, null, renderOptions);
				}
				Stream output = outputStream.AsStream();
				long start = output.Position;
				picture.Position = 0;
				picture.CopyTo(output);
				output.Flush();
				output.Position = start;
			}, token));
		}

		public void Dispose ()
		{
		}

		static Rect ToDips (iTextSharp.text.Rectangle box)
		{
			const double dipsPerPoint = 96.0 / 72.0;
			return new Rect(box.Left * dipsPerPoint, box.Bottom * dipsPerPoint, box.Width * dipsPerPoint, box.Height * dipsPerPoint);
		}
	}

	public sealed class PdfPageDimensions
	{
		public Rect CropBox { get; internal set; }
		public Rect BleedBox { get; internal set; }
	}

	public sealed class PdfPageRenderOptions
	{
		// 0 leaves the side to the page's size (or, with the other side set, to its aspect ratio).
		public uint DestinationWidth { get; set; }
		public uint DestinationHeight { get; set; }
		// PNG unless set.
		public Guid BitmapEncoderId { get; set; } = BitmapEncoder.PngEncoderId;
	}
}
