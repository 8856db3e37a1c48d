using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Foundation;
using Windows.Storage;

namespace Scriptorium
{
	/// <summary>
	/// Scripture Book Local High-Performance Search Library
	/// </summary>
	/// <remarks>
	/// A search is performed on a book by calling MoveToNextEntryAsync to ask for the next match from the starting point.
	/// The call is repeated to get the next match from the previous match until the end of the search area is reached
	/// or the client wishes to curtail the search for some reason.
	/// </remarks>
	public sealed class BookSearch : ISearchClass
	{
		readonly string searchQuery;
		readonly string bookKey;
		readonly bool matchCase;
		readonly bool matchWholeWords;
		STextMark startingTextMark;
		STextMark finishingTextMark;
		StorageFolder currentBookFolder;
		string[] sectionNames;
		int currentSectionIndex;
		int currentCountInBook;
		int currentCountInSection;
		bool endOfSearchReached;
		string currentSectionText;
		int currentCharIndex;
		int matchStartCharIndex;  // Start of current match, or -1 if none yet
		int matchEndCharIndex;  // End of current match, or -1 if none yet
		Stack<int> elementCounters;
		int characterCount;
		bool isFixedBook;
		PdfBook2 pdfBook;
		uint pdfPageNumber;
		IList<TextRun> pdfTextLayout;
		int currentPdfRunIndex;
		string currentPdfRun;
		int matchStartPdfRunIndex;  // Start of pdf matched text as run indices within the page, or -1 if none yet
		int matchEndPdfRunIndex;  // End of pdf matched text as run indices within the page, or -1 if none yet

		public BookSearch()
		{
		}

		public BookSearch([In] PdfBook2 pdfBook, [In] string searchQuery, [In] string bookKey, [In] string startingBookref,
			[In] bool matchCase, [In] bool matchWholeWords)
		{
			this.searchQuery = searchQuery;
			this.bookKey = bookKey;
			this.matchCase = matchCase;
			this.matchWholeWords = matchWholeWords;
			startingTextMark = new STextMark(startingBookref);
			matchStartCharIndex = -1;
			matchEndCharIndex = -1;
			// Fixed (PDF) books are recognised only by this prefix on the starting reference; all
			// later dispatch depends on it.
			isFixedBook = startingTextMark.bookref != null && startingTextMark.bookref.StartsWith("bbr://PDF@/");
			this.pdfBook = pdfBook;
			pdfPageNumber = startingTextMark.indices != null ? (uint)startingTextMark.indices[0] : 0;
			currentPdfRun = null;
			pdfTextLayout = null;
			matchStartPdfRunIndex = -1;
			matchEndPdfRunIndex = -1;
			elementCounters = new Stack<int>();
			elementCounters.Push(0);
		}

		[SpecialName]
		public bool get_EndOfSearchReached()
		{
			return endOfSearchReached;
		}

		public IAsyncOperation<string> MoveToNextEntryAsync()
		{
			if (IsFixedBook)
				return AsyncInfo.Run((ct) => MoveToNextEntryInFixedBookAsync());
			else
				return AsyncInfo.Run((ct) => MoveToNextEntryInFlowingBookAsync());
		}

		public string GetQuote(int extension)
		{
			if (matchStartCharIndex < 0)
				return "";
			else if (IsFixedBook)
				return GetPdfQuote(matchStartPdfRunIndex, matchStartCharIndex,
					matchEndPdfRunIndex, matchEndCharIndex, extension);
			else
				return GetQuote(matchStartCharIndex, matchEndCharIndex, extension);
		}

		bool IsFixedBook
		{
			get { return isFixedBook; }
		}

		async Task EnsureBookAsync()
		{
			if (sectionNames == null)
			{
				// Get the bookmarks and list of section filenames

				StorageFolder libraryFolder = await ApplicationData.Current.LocalFolder.GetFolderAsync("library");
				currentBookFolder = await libraryFolder.GetFolderAsync(bookKey);
				string manifest = await FileIO.ReadTextAsync(await currentBookFolder.GetFileAsync("BookManifest.json"));
				// The manifest is scanned as text rather than parsed as JSON: the first '[' after
				// "sections" up to the first ']' is taken as the list, so a section name
				// containing ']' or ',' would split wrongly.
				int begin = manifest.IndexOf("\"sections\"");
				begin = manifest.IndexOf('[', begin);
				int end = manifest.IndexOf(']', begin);
				string sectionNameList = manifest.Substring(begin + 1, end - begin - 1);
				sectionNames = sectionNameList.Split(',');
				for (int i = 0; i < sectionNames.Length; i++)
				{
					string s = sectionNames[i].Trim();
					// Each entry is assumed to be a quoted string; the first and last characters
					// are dropped, so "\"ch1.html\"" becomes "ch1.html".
					sectionNames[i] = s.Substring(1, s.Length - 2);
				}
				// An empty reference leaves the section index at 0; a name not in the list leaves
				// it equal to the section count.
				if (startingTextMark.bookref != null)
				{
					currentSectionIndex = 0;
					while (currentSectionIndex < sectionNames.Length &&
						sectionNames[currentSectionIndex] != startingTextMark.sectionName)
						currentSectionIndex++;
				}

				if (IsFixedBook && pdfBook == null)
				{
					pdfBook = new PdfBook2();
					await pdfBook.LoadPdfBookInternal(libraryFolder, bookKey);
				}
			}
		}

		async Task EnsureSectionAsync()
		{
			await EnsureBookAsync();

			// Load the current section text

			if (currentSectionText == null)
				currentSectionText = await FileIO.ReadTextAsync(
					await currentBookFolder.GetFileAsync(sectionNames[currentSectionIndex]));
		}

		async Task<string> MoveToNextEntryInFlowingBookAsync()
		{
			if (endOfSearchReached)
				return "";
			// Search in the current section
			await EnsureSectionAsync();
			string match = SearchNextEntryInSection();

			// If restarting, throw away all matches before the starting bookmark

			if (startingTextMark.bookref != null)
			{
				// Matches are skipped while the start mark still lies after them, so a resumed
				// search returns the first match past the saved position.
				while (match != "")
				{
					if (!startingTextMark.IsAfter(match, sectionNames))
						break;
					match = SearchNextEntryInSection();
				}
			}

			// Return a match or failure indication

			if (match != "")
			{
				// After wrapping, the old start mark becomes the finishing mark; the first match
				// at or past it ends the search so no match is returned twice.
				if (finishingTextMark.bookref == null || finishingTextMark.IsAfter(match, sectionNames))
					return match;
				else
				{
					endOfSearchReached = true;
					return "";
				}
			}

			// No match, so proceed to the next section

			return await MoveToNextEntryInFlowingBookAsync();
		}

		// Returns the bookref of the next match of searchQuery in the current section, or "" when the end of the
		// section is reached.

		string SearchNextEntryInSection()
		{
			string beginRef;
			while (true)
			{
				char c = GetNextChar(true);

				// Failure return (end of section match attempt)

				if (c == '\0')
				{
					currentSectionIndex++;
					currentSectionText = null;
					currentCountInSection = 0;
					currentCharIndex = 0;
					// The element stack is reset to a single zero counter so references in the
					// next section count from its first element.
					elementCounters.Clear();
					elementCounters.Push(0);
					characterCount = 0;

					// If last section, go back to first

					if (currentSectionIndex >= sectionNames.Length)
					{
						// Wrapping happens only once: the start mark is moved to the finish mark
						// and replaced by an empty mark, so the second arrival at the end sets the
						// end flag.
						if (startingTextMark.bookref != null)
						{
							finishingTextMark = startingTextMark;
							startingTextMark = new STextMark();
							currentSectionIndex = 0;
						}
						else
							endOfSearchReached = true;
					}
					return "";
				}

				// See if this character matches our search term's first character

				if (CharsAreEqual(c, searchQuery[0]))
				{
					// Save the current book reference edge
					beginRef = GetBookrefEdge(true);
					// The character was already consumed, so the match starts one position back.
					matchStartCharIndex = currentCharIndex - 1;

					// Look for the rest of the search term characters

					for (int i = 1; i < searchQuery.Length; i++)
					{
						c = GetNextChar(true);
						if (!CharsAreEqual(c, searchQuery[i]))
						{
							// On a partial match the scan does not back up, so an overlapping
							// match beginning inside the failed attempt is missed.
							matchStartCharIndex = -1;
							break;
						}
					}

					// If we found the match, then transfer to the match handling
					if (matchStartCharIndex >= 0)
						break;
				}
			}

			// Get the book reference edge following the match
			matchEndCharIndex = currentCharIndex;
			string endRef = GetBookrefEdge(false);

			// Report success with bookref to search result

			currentCountInSection++;
			currentCountInBook++;
			return "bbr://" + sectionNames[currentSectionIndex] + "@" + beginRef + "-" + endRef;
		}

		bool CharsAreEqual(char c1, char c2)
		{
			if (matchCase)
				return c1 == c2;
			else
				return Char.ToUpper(c1) == Char.ToUpper(c2);
		}

		char GetNextChar(bool maintainElementStack)
		{
			while (currentCharIndex < currentSectionText.Length)
			{
				char c = currentSectionText[currentCharIndex++];
				if (c == '<')
				{
					c = currentSectionText[currentCharIndex++];
					int i = currentCharIndex;
					bool isClosingTag = (c == '/');
					bool isOpeningTag = (c != '/' && c != '!' && c != '?');

					// Look for closing tag
					do
					{
						c = currentSectionText[currentCharIndex++];
					}
					while (c != '>');

					// Look for self closing tag
					bool isSelfClosingTag = (currentSectionText[currentCharIndex - 2] == '/');

					if (isOpeningTag)
					{
						// Update element stack
						if (maintainElementStack)
							elementCounters.Push(elementCounters.Pop() + 1);

						// Special handling for non-self-closing <style> element
						if (!isSelfClosingTag)
						{
							// The five characters of the tag name are tested for STYLE; style
							// content is then skipped whole so its text is never matched.
							string elementTag = currentSectionText.Substring(i - 1, "STYLE".Length);
							if (elementTag.ToUpper() == "STYLE")
							{
								i = currentSectionText.IndexOf("</" + elementTag, i);
								i = currentSectionText.IndexOf('>', i);
								currentCharIndex = i + 1;
							}
							else if (maintainElementStack)
								elementCounters.Push(0);
						}
					}
					else if (isClosingTag)
					{
						// Update element stack
						if (maintainElementStack)
							elementCounters.Pop();
					}

					// New element
					if ((isClosingTag || isOpeningTag) && maintainElementStack)
						characterCount = 0;
				}
				else if (c == '&')
				{
					// Look up character for the entity
					if (maintainElementStack)
						characterCount++;
					int i = currentSectionText.IndexOf(';', currentCharIndex);
					// An entity is only decoded when a ';' appears within 30 characters; otherwise
					// the '&' is returned as a blank and the rest is read as text.
					if (i > 0 && i < currentCharIndex + 30)
					{
						HtmlSchema.InitializeTables();
						string value;
						string name = currentSectionText.Substring(currentCharIndex, i - currentCharIndex);
						// Numeric entities are taken as decimal only; a hex form such as "#x41"
						// fails to parse and yields a blank.
						if (name[0] == '#')
							value = name.Substring("#".Length);
						else
							HtmlSchema.entities.TryGetValue(name, out value);

						currentCharIndex = i + 1;
						int c2;
						if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out c2))
							return ' ';
						return (char)c2;
					}

					// Bad character entity encoding, so replace with a blank
					return ' ';
				}
				else if (Char.IsWhiteSpace(c))
				{
					// Collapse a run of whitespace into a single blank
					if (maintainElementStack)
						characterCount++;
					while (currentCharIndex < currentSectionText.Length &&
						Char.IsWhiteSpace(currentSectionText[currentCharIndex]))
					{
						char previousWhiteSpace1 = c;
						c = currentSectionText[currentCharIndex++];
						// A CR followed by LF counts as one character, so offsets agree whichever
						// line ending the file uses.
						if (maintainElementStack && (previousWhiteSpace1 != '\r' || c != '\n'))
							characterCount++;
					}
					return ' ';
				}
				else
				{
					// Normal character
					if (maintainElementStack)
						characterCount++;
					return c;
				}
			}

			return '\0';
		}

		string GetBookrefEdge(bool beginEdge)
		{
			// Calculate the scope ordinal stack to the edge of the match
			StringBuilder sb = new StringBuilder();
			sb.Append("/0/1");
			int[] counterStack = elementCounters.ToArray();
			// When the innermost counter is 0 (no child opened yet) it is left out of the path.
			int i = (counterStack[0] == 0) ? 1 : 0;  // To avoid re-processing top element
			for (int j = counterStack.Length - 1; j >= i; j--)
			{
				sb.Append('/');
				sb.Append(counterStack[j] - 1);
			}

			// If the closing tag following the match has already been parsed, then give dot syntax
			if (elementCounters.Peek() == 0)
				sb.Append('.');
			else
				sb.Append(':');
			// The begin edge refers to the character already consumed, hence the minus one; e.g.
			// count 5 gives offset 4.
			sb.Append(characterCount - (beginEdge ? 1 : 0));
			return sb.ToString();
		}

		string GetQuote(int startIndex, int endIndex, int extension)
		{
			// Extend quote as far as possible in both directions
			int i = Math.Max(startIndex - extension, 0);
			// The quote start is moved just after the nearest '>' so it never begins inside a tag.
			i = currentSectionText.IndexOf('>', i);
			if (i >= 0 && i < startIndex)
			{
				// Quote includes the rest of the start tag
				startIndex = i + 1;
				// If that tag was a <style> opening, the quote skips past the whole style element.
				if (startIndex > "<STYLE>".Length)
				{
					string elementTag = currentSectionText.Substring(startIndex - "<STYLE>".Length, "<STYLE".Length);
					if (elementTag.ToUpper() == "<STYLE")
					{
						i = currentSectionText.IndexOf("</" + elementTag.Substring(1) + ">", startIndex);
						startIndex = i + "</STYLE>".Length;
					}
				}
			}
			endIndex = Math.Min(endIndex + extension, currentSectionText.Length);
			// Quoting reuses the character reader, so the search position is saved here and
			// restored after.
			int oldCurrentCharIndex = currentCharIndex;
			currentCharIndex = startIndex;

			// Convert text segment into compressed strings with <bold> tags
			StringBuilder sb = new StringBuilder();
			char c2;
			while ((c2 = GetNextChar(false)) != '\0' && currentCharIndex < endIndex)
			{
				// Bold markers are placed by raw text index, so they appear only where the match
				// edges line up with a returned character.
				if (matchStartCharIndex == currentCharIndex - 1)
					sb.Append("<bold>");
				sb.Append(c2);
				if (matchEndCharIndex == currentCharIndex)
					sb.Append("</bold>");
			}

			// Restore search state and return result
			currentCharIndex = oldCurrentCharIndex;
			return sb.ToString();
		}

		async Task EnsurePdfTextLayout()
		{
			await EnsureBookAsync();

			// Load the next page to be searched

			if (pdfTextLayout == null)
			{
				// The whole page layout is loaded once per page and reset when the page changes.
				pdfTextLayout = await pdfBook.GetTextLayoutInternal(pdfPageNumber, 1000.0f, 1000.0f);
				currentPdfRunIndex = 0;
				currentCharIndex = 0;
				currentPdfRun = pdfTextLayout.Count > 0 ? pdfTextLayout[0].Text : "";
			}
		}

		char GetNextPdfChar()
		{
			// Characters below ' ' are skipped, so control characters never take part in a match
			// or in the reported index.
			while (currentCharIndex < currentPdfRun.Length ||
				currentPdfRunIndex < pdfTextLayout.Count - 1)
			{
				// If no more chars in this run, then go to next run

				if (currentCharIndex >= currentPdfRun.Length)
				{
					currentPdfRunIndex++;
					currentCharIndex = 0;
					if (currentPdfRunIndex >= pdfTextLayout.Count)
						break;
					currentPdfRun = pdfTextLayout[currentPdfRunIndex].Text;
				}

				// Get char, ++
				char c = currentPdfRun[currentCharIndex];
				currentCharIndex++;

				// Return it if not control character
				if (c >= ' ')
					return c;
			}
			return '\0';
		}

		async Task<string> MoveToNextEntryInFixedBookAsync()
		{
			if (endOfSearchReached)
				return "";

			// Search in the current pdf page

			await EnsurePdfTextLayout();

			string match = SearchNextEntryInPdfPage();

			// If restarting, throw away all matches before the starting bookmark

			if (startingTextMark.bookref != null)
			{
				while (match != "")
				{
					if (!startingTextMark.IsAfter(match, sectionNames))
						break;
					match = SearchNextEntryInPdfPage();
				}
			}

			// Return a match or failure indication

			if (match != "")
			{
				if (finishingTextMark.bookref == null || finishingTextMark.IsAfter(match, sectionNames))
					return match;
				else
				{
					endOfSearchReached = true;
					return "";
				}
			}

			// No match, so proceed to the next page

			return await MoveToNextEntryInFixedBookAsync();
		}

		string SearchNextEntryInPdfPage()
		{
			string beginRef;
			while (true)
			{
				char c = GetNextPdfChar();

				// Failure return (end of page match attempt)

				if (c == '\0')
				{
					pdfPageNumber++;
					pdfTextLayout = null;
					currentPdfRun = null;
					currentCharIndex = 0;

					// If last page, go back to first

					if (pdfPageNumber >= pdfBook.PageImageCount)
					{
						if (startingTextMark.bookref != null)
						{
							finishingTextMark = startingTextMark;
							startingTextMark = new STextMark();
							pdfPageNumber = 0;
						}
						else
							endOfSearchReached = true;
					}
					return "";
				}

				// See if this character matches our search term's first character

				if (CharsAreEqual(c, searchQuery[0]))
				{
					// Save the current book reference edge
					beginRef = GetPdfBookrefEdge(true);
					// A PDF match may span runs, so both the run index and the character index
					// within it are kept.
					matchStartPdfRunIndex = currentPdfRunIndex;
					matchStartCharIndex = currentCharIndex - 1;

					// Look for the rest of the search term characters

					for (int i = 1; i < searchQuery.Length; i++)
					{
						c = GetNextPdfChar();
						if (!CharsAreEqual(c, searchQuery[i]))
						{
							matchStartPdfRunIndex = -1;
							matchStartCharIndex = -1;
							break;
						}
					}

					// If we found the match, then transfer to the match handling
					if (matchStartCharIndex >= 0)
						break;
				}
			}

			// Get the book reference edge following the match
			matchEndPdfRunIndex = currentPdfRunIndex;
			matchEndCharIndex = currentCharIndex;
			string endRef = GetPdfBookrefEdge(false);

			// Report success with bookref to search result

			currentCountInBook++;
			return "bbr://PDF@" + beginRef + "-" + endRef;
		}

		string GetPdfBookrefEdge(bool beginEdge)
		{
			// Use "n.m" syntax where n is the run index and m is the character index within the run
			StringBuilder sb = new StringBuilder();
			sb.Append('/');
			sb.Append(pdfPageNumber);
			sb.Append('/');
			sb.Append(currentPdfRunIndex);
			sb.Append('.');
			// PDF references use "/page/run.char"; a begin edge at run 2, index 7 after reading
			// gives "/p/2.6".
			sb.Append(currentCharIndex - (beginEdge ? 1 : 0));
			return sb.ToString();
		}

		string GetPdfQuote(int startRunIndex, int startCharIndex, int endRunIndex, int endCharIndex, int extension)
		{
			// Extend quote as far as possible in both directions
			int len = startCharIndex;
			int i = startRunIndex;
			while (len < extension && i > 0)
			{
				i--;
				len += pdfTextLayout[i].Text.Length;
			}

			int j = endRunIndex;
			// The remaining length is taken from the run the reader is on, which is the end run
			// after a match.
			len = currentPdfRun.Length - endCharIndex;
			while (len < extension && j < pdfTextLayout.Count - 1)
			{
				j++;
				len += pdfTextLayout[j].Text.Length;
			}

			// Convert text segment (no tags or bold text)
			StringBuilder sb = new StringBuilder();
			for (int k = i; k <= j && k < pdfTextLayout.Count; k++)
				sb.Append(pdfTextLayout[k].Text);

			// Return result
			return sb.ToString();
		}

		#region Nested type: STextMark

		struct STextMark
		{
			internal readonly string bookref;
			internal readonly string sectionName;
			internal readonly int[] indices;
			internal readonly int characterOffset;
			int sectionIndex;

			internal STextMark(string bookref)
			{
				if (bookref == "" || bookref == null)
				{
					this.bookref = null;
					this.sectionName = null;
					this.indices = null;
					this.characterOffset = 0;
					this.sectionIndex = 0;
				}
				else
				{
					this.bookref = bookref;
					int i = bookref.IndexOf('@');
					this.sectionName = bookref.Substring("bbr://".Length, i - "bbr://".Length);
					this.sectionIndex = -1;
					int j = bookref.IndexOf('@') + "@/".Length;
					int k = bookref.IndexOf('-');
					if (k < 0)
						k = bookref.Length;
					string s = bookref.Substring(j, k - j);
					// "oot.0" marks the beginning of the book, stored as a single zero index.
					if (s == "oot.0")
					{
						// Beginning of book
						this.characterOffset = 0;
						this.indices = new int[1];
						this.indices[0] = 0;
					}
					else
					{
						int dot = s.IndexOf('.');
						// Both '.' and ':' separate the index path from the character offset.
						if (dot < 0)
							dot = s.IndexOf(':');
						characterOffset = int.Parse(s.Substring(dot + 1));
						string[] sIndices = s.Substring(0, dot).Split('/');
						indices = new int[sIndices.Length];
						for (int t = 0; t < sIndices.Length; t++)
							indices[t] = int.Parse(sIndices[t]);
					}
				}
			}

			internal bool IsAfter(string thatBookref, string[] sectionNames)
			{
				if (bookref == null)
					return false;

				// Optimally find the section of this and that

				if (sectionIndex < 0)
				{
					sectionIndex = 0;
					while (sectionNames[sectionIndex] != sectionName)
						sectionIndex++;
				}

				STextMark that = new STextMark(thatBookref);
				that.sectionIndex = 0;
				while (sectionNames[that.sectionIndex] != that.sectionName)
					that.sectionIndex++;

				// Compare sections
				if (this.sectionIndex > that.sectionIndex)
					return true;
				if (this.sectionIndex < that.sectionIndex)
					return false;

				// Compare element nesting level subscripts
				for (int i = 0; i < Math.Min(this.indices.Length, that.indices.Length); i++)
				{
					if (this.indices[i] > that.indices[i])
						return true;
					if (this.indices[i] < that.indices[i])
						return false;
				}

				// Compare precedence if same subscripts
				if (this.indices.Length > that.indices.Length)
					return true;
				return (this.characterOffset > that.characterOffset);
			}
		}

		#endregion
	}
}
