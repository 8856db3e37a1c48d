/*
 * Converts a plain-text book into XHTML section files, a manifest and a layout. The constructor
 * derives a title and opens the container's .txt entry as a reader. ConvertBook wraps each line in
 * a p element and flushes a section once its character count passes the limit, then stores cover,
 * manifest and layout.
 */
using System.Threading.Tasks;
using System.Xml.XPath;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;

using System.Xml.Linq;

namespace Scriptorium
{
	internal class TxtConverter
	{
		/// <summary>
		/// Soft limit in characters: a section is flushed only after a line pushes the count past
		/// it, so a section can exceed it by up to one line.
		/// </summary>
		const int MaxSectionSize = 80000;
		const int MaxDataUrlSize = 3072000;


		internal TxtConverter(string sourceUrl, string sourceFileName,
			string externalCoverUrl, ABookContainer bookContainer, StorageFolder bookFolder, bool loadingFromCloud, DateTime timeLoaded)
		{
			this.bookContainer = bookContainer;
			this.bookFolder = bookFolder;
			this.loadingFromCloud = loadingFromCloud;
			this.book = new BookManifestBuilder(sourceUrl, sourceFileName, externalCoverUrl,
				"text/plain", timeLoaded);
			// Fallback title from the file name, e.g. my_book-v1.txt becomes my book v1.
			this.book.Title = Path.GetFileNameWithoutExtension(sourceFileName).Replace('_', ' ').Replace('-', ' ').Replace('.', ' ');
			this.book.Description = sourceUrl;
			this.inputText = this.bookContainer.ReadText("*.txt", true);
		}

		/// <summary>
		/// Empty sections are skipped; names use the current section count, so the first is
		/// Section0.xhtml, and characterCounts stays index-aligned with book.Sections.
		/// </summary>
		private async Task WriteSection(XDocument document, long sectionLength)
		{
			if (sectionLength > 0)
			{
				string content = document.ToString(SaveOptions.DisableFormatting);
				string fileName = "Section" + book.Sections.Count + ".xhtml";
				book.Sections.Add(fileName);
				await BookFileHelper.CreateFileByPathAsync(bookFolder, fileName, content);
				book.Size += sectionLength;
				characterCounts.Add((int)sectionLength);
			}
		}

		internal async Task ConvertBook()
		{
			// Convert the book content to section files.
			int sectionLength = 0;
			XDocument sectionDoc = new XDocument(new XElement("section"));
			XElement curSection = sectionDoc.Root;
			while (ReadLine())
			{
				XElement pElement = new XElement("p");
				XText textElement = new XText(line.Text);
				pElement.Add(textElement);
				curSection.Add(pElement);
				sectionLength += line.Text.Length;
				// Example: three 30000-character lines reach 90000, past 80000, so all three form
				// one section and a fresh document starts.
				if (sectionLength > MaxSectionSize)
				{
					await WriteSection(sectionDoc, sectionLength);
					sectionLength = 0;
					sectionDoc = new XDocument(new XElement("section"));
					curSection = sectionDoc.Root;
				}
			}
			// Flushes the remaining lines; an empty file writes no section.
			await WriteSection(sectionDoc, sectionLength);

			// Create the user-accessible table of contents.
			CreateTableOfContents();

			// Create the cover image.
			await StoreCoverImage();

			// Store the book manifest.
			await book.StoreBookManifest(bookFolder);

			// Store the book layout.
			await StoreBookLayout();
		}

		private bool ReadLine()
		{
			// Read the next text file line.
			line.Text = this.inputText.ReadLine();
			if (line.Text != null)
			{
				// Replace spaces at the beginning of the line (indent) with non-breakable spaces.
				int charInd = 0;
				string preamble = "";
				// Only leading spaces are converted, so three spaces then abc becomes three
				// non-breaking spaces then abc, keeping the indent from collapsing as XML
				// whitespace.
				while (charInd < line.Text.Length && line.Text[charInd] == ' ')
				{
					charInd++;
					preamble += '\u00A0';
				}
				if (charInd > 0)
				{
					line.Text = preamble + line.Text.Substring(charInd);
				}
				return true;
			}
			return false;
		}

		private void CreateSections()
		{
		}

		private void CreateTableOfContents()
		{
		}

		private async Task StoreCoverImage()
		{
			try
			{
				string url = await BookFileHelper.SaveExternalCoverImage(bookFolder, book, loadingFromCloud);
				if (url != null)
					book.CoverPageImage = BookFileHelper.GetCoverImageFileName(url);
			}
			catch (Exception)
			{
				// Cover failures are only counted, so conversion continues without a cover.
				AnalyticsTracker.CountError((int)ECatalogError.BookProcessError);
			}
		}

		private async Task StoreBookLayout()
		{
			// Uses characterCounts filled by WriteSection, so it must run after every section is
			// written.
			await FB2Converter.StoreBookLayout(bookFolder, characterCounts);
		}

		private BookManifestBuilder book;
		private ABookContainer bookContainer;
		private StorageFolder bookFolder;
		private bool loadingFromCloud;
		private System.IO.TextReader inputText;
		private STextLine line;
		private List<int> characterCounts = new List<int>();
	}
}
