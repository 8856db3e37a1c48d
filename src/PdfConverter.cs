/*
 * Turns a PDF, or a zip container holding one, into a book folder with a stored manifest.
 * ConvertBook first extracts a zipped PDF into a .pdf file, deletes the source and swaps in a new
 * LocalSource. It then builds a converter whose Convert picks a cover, reads title and author from
 * the PDF info dictionary, and stores a manifest with one fixed section.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Search;
using Windows.Storage.Streams;
using Windows.UI.Xaml;

namespace Scriptorium
{
	internal class PdfConverter
	{
		internal const string fixedSectionName = "PDF";

		private PdfConverter(LocalSource localSource, string externalCoverUrl,
			StorageFolder bookFolder, bool loadingFromCloud, DateTime timeLoaded)
		{
			this.bookFolder = bookFolder;
			this.loadingFromCloud = loadingFromCloud;
			this.book = new BookManifestBuilder(localSource.SourceUrl, localSource.File.Name, externalCoverUrl,
				"application/pdf", timeLoaded);
		}

		// Is called for both PDF files and PDF books in Zip container.
		internal static async Task ConvertBook(ABookContainer bookContainer, LocalSource localSource, string externalCoverUrl,
			StorageFolder bookFolder, bool loadingFromCloud, DateTime timeLoaded)
		{
			// Only the zip variant needs extracting; a plain PDF goes straight to conversion with
			// its original local source.
			if (bookContainer.Mimetype == "application/pdf+zip")
			{
				// Copy ZIP container contents to PDF and create a new local source for further operations.
				// Not only is it more efficient, but opening PDF from ZIP is not supported.
				StorageFile copyFile = await bookFolder.CreateFileAsync(Path.ChangeExtension(localSource.File.Name, ".pdf"));
				Stream copyStream = await copyFile.OpenStreamForWriteAsync();
				try
				{
					byte[] pdfFileData = bookContainer.GetEntry("*.pdf");
					await copyStream.WriteAsync(pdfFileData, 0, pdfFileData.Length);
				}
				finally
				{
					copyStream?.Dispose();
				}
				copyStream = null;
				// The container is permanently deleted once its PDF is copied, so from here the
				// copy is the only source; the new LocalSource keeps the original source URL.
				await localSource.File.DeleteAsync(StorageDeleteOption.PermanentDelete);
				localSource = new LocalSource(localSource.SourceUrl, copyFile, "application/pdf");
				copyFile = null;
			}

			// Convert the PDF "book".
			PdfConverter converter = new PdfConverter(localSource, externalCoverUrl, bookFolder, loadingFromCloud, timeLoaded);
			await converter.Convert(localSource.File);
		}

		/// <summary>
		/// Keeps the text after the last backslash, sanitizes it, then drops a trailing .pdf in any
		/// letter case; e.g. dir\Book.PDF becomes Book if Sanitize leaves it unchanged.
		/// </summary>
		private static string GetPureName(string name)
		{
			int slashIndex = name.LastIndexOf('\\');
			if (slashIndex >= 0)
				name = name.Substring(slashIndex + 1);
			name = BookFileHelper.Sanitize(name);
			if (name.ToLower().EndsWith(".pdf"))
				name = name.Substring(0, name.Length - ".pdf".Length);
			return name;
		}

		private async Task Convert(StorageFile pdfFile)
		{
			// An external cover takes precedence; the first page is rendered only when no external
			// cover is saved.
			string coverUrl = await BookFileHelper.SaveExternalCoverImage(bookFolder, book, loadingFromCloud);
			if (coverUrl != null)
				book.CoverPageImage = BookFileHelper.GetCoverImageFileName(coverUrl);
			else
			{
				// Get the first page as a cover image.
				PdfDocument doc = await PdfDocument.LoadFromFileAsync(pdfFile);
				PdfPage firstPage = doc.GetPage(0);
				PdfPageRenderOptions options = new PdfPageRenderOptions();
				options.BitmapEncoderId = BitmapEncoder.PngEncoderId;
				options.DestinationHeight = 800;
				InMemoryRandomAccessStream outputStream = new InMemoryRandomAccessStream();
				await firstPage.RenderToStreamAsync(outputStream, options);
				byte[] pngData = new byte[outputStream.Size];
				// Rendering leaves the stream position at its end, so it is rewound before being
				// copied into the buffer sized from the stream.
				outputStream.Seek(0);
				outputStream.AsStreamForRead().Read(pngData, 0, pngData.Length);
				book.CoverPageImage = BookFileHelper.GetCoverImageFileName("CoverImage.png");
				await BookFileHelper.SaveImageAsync(bookFolder, "CoverImage.png", pngData, pngData.Length);
				outputStream = null;
			}

			// Get the book metadata, not all PDF's have them.
			try
			{
				// Get the file name as a book title in case we don't have anything better.
				book.Title = GetPureName(pdfFile.Name);
				PdfNavigator navigator = new PdfNavigator();
				await navigator.LoadPdfBook(pdfFile);
				Dictionary<string, string> info = navigator.PdfReader.Info;
				if (info != null)
				{
					if (info.ContainsKey("Author"))
					{
						Author author = new Author("Author");
						author.Name = GetPureName(info["Author"]);
						book.Authors.Add(author);
					}
					if (info.ContainsKey("Title"))
						book.Title = GetPureName(info["Title"]);
				}
			}
			catch
			{
			}
			// Reached even when metadata reading throws, because the catch ignores it; the whole
			// PDF is listed under one fixed section name.
			book.Sections.Add(fixedSectionName);
			await book.StoreBookManifest(bookFolder);
		}

		private BookManifestBuilder book;
		private StorageFolder bookFolder;
		private bool loadingFromCloud;
	}
}
