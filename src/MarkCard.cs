using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;

namespace Scriptorium
{
	/// <summary>
	/// Represents a bookmark or highlight.
	/// </summary>
	internal class MarkCard : ACard
	{
		// Keep track of the time at which marks are created and make sure
		// they are at least this far apart from each other.
		// This keeps every mark creation time unique in milliseconds,
		// from which the mark id is derived.
		private const long minMarkCreationTimeIncrementTicks = 2 * TimeSpan.TicksPerSecond;
		/// <summary>
		/// Shared by all marks, so spacing is enforced across the whole process, not per book. It
		/// starts at zero, so the first mark uses the current time.
		/// </summary>
		private static long lastMarkCreationTimeTicks = 0;

		/// <summary>
		/// Sentinel stored in quote to flag a deleted mark. IsDeleted compares against it, so a
		/// real quote must never equal it.
		/// </summary>
		private const string Deleted = "?DELETED?";
		/// <summary>
		/// Written over the sentinel when a deleted mark is revived by a merge, so IsDeleted
		/// becomes false again.
		/// </summary>
		private const string Undeleted = "UNDELETED";

		// The actual highlighted text or bookmarked visible word, or something else in the book
		private string quote;

		// The style (like bb-highlight-style-yellow) to use when highlighting the quote.
		// Bookmarks don't use this.
		private string style;

		// Notes let the user add an explanation for why something was highlighted and save it.
		private string note;

		// Parameterless requirement for reading back a card
		internal MarkCard() : base(string.Empty)
		{
		}

		/// <summary>
		/// Constructs a bookmark (markStyle=null)
		/// or highlight (markStyle=yellow/red/green/blue/purple)
		/// in bookref from the specified visible quotation from the book.
		/// The supplied note is optional for highlights.
		/// </summary>
		/// <param name="bookref">Book library path to this mark</param>
		/// <param name="markStyle">"bbr-mark--V4-style-yellow" etc (null for bookmarks)</param>
		/// <param name="quote">Text from the page to be used for this mark.</param>
		/// <param name="note">Notes to attach to this mark.</param>
		internal MarkCard(string bookref, string markStyle, string quote, string note) : base(bookref)
		{
			// Initialize the mark's creation time.
			// Marks may be entered faster than the minimum spacing allows.
			// Detect such situations and move the time on which the mark
			// is based forward by the amount accrued.
			long fullTimeTicks = DateTime.Now.Ticks;
			// The reserved slot is the later of now and the previous slot plus 2 s. With three
			// marks made at the same instant T, the slots are T, T+2s and T+4s.
			MarkCard.lastMarkCreationTimeTicks = Math.Max(
				fullTimeTicks, MarkCard.lastMarkCreationTimeTicks + minMarkCreationTimeIncrementTicks);
			// The slot itself is stored, so the creation times stay 2 s apart; a crowded mark's may
			// lie a few seconds in the future.
			this.SetTimeLoaded(
				new DateTime(MarkCard.lastMarkCreationTimeTicks));

			// A null quote is left null. The plain-text and view builders skip it.
			if (quote != null)
			{
				// Remove leading trailing whitespaces from each paragraph
				quote = quote.Trim();
				// Strips the spaces that start a paragraph. Tabs and other whitespace are not
				// touched.
				quote = Regex.Replace(quote, @"\n[ ]+", "\n");
				// Collapses blank lines so that every '\n' separates one non-empty paragraph. The
				// paragraph clipping in the renderers depends on this.
				quote = Regex.Replace(quote, "\n+", "\n");
				// A real quote equal to the sentinel would make the mark look deleted, so it is
				// altered first.
				if (quote == Deleted)
					// The user entered some text that matches the Deleted magic text.
					// Change the quote to a weird set of characters to avoid confusing
					// the Deleted flag. These characters are acceptable in filenames.
					quote = "(?DELETED?)";
				this.quote = quote;
			}

			// The caller must provide highlighting style text e.g. "bb-highlight-style-yellow".
			// If supplied, store the style in this bookmark or highlight.
			if (markStyle != null)
				this.style = markStyle;

			// A highlight can have a note.
			if (note != null)
				this.note = note.Trim();

			// Modified time is the creation time, so it is never earlier, even for a shifted mark.
			this.SetTimeModified(this.TimeLoaded, false);
		}

		/// <summary>
		/// Compiled away outside DEBUG builds, so calls to it cost nothing in release.
		/// </summary>
		[Conditional("DEBUG")]
		private void Validate()
		{
		}

		/// <summary>
		/// The id of this mark: the creation time in ticks divided by 1e4 yielding milliseconds,
		/// truncated to 32 bits.
		/// </summary>
		internal long MarkId => (int)(this.TimeLoaded.Ticks / TimeSpan.TicksPerMillisecond);

		// Returns true if there is a note attached to this.
		internal bool IsNote => this.note != null;

		// Returns true if this mark is a bookmark.
		internal bool IsBookmark => this.style == null && !this.IsDeleted;

		// Returns true if this mark is a highlight without a note.
		internal bool IsHighlight => this.style != null && this.note == null;

		// Returns true if this mark was deleted.
		internal bool IsDeleted => this.quote == Deleted;

		// Removes this mark from the cards tree.
		// The card should have been locked by the caller.
		internal async Task DeleteAsync(CardTree2 cardTree, ABookCard book)
		{
			// A mark whose voice note is being recorded is left alone.
			if (VoiceNoteService.IsRecordingInProgress(this))
				return;

			// IsBookmark is checked first, so a mark with no style but with a note is counted as a
			// bookmark deletion and its voice file is not removed.
			if (this.IsBookmark)
				AnalyticsTracker.CountBookmarkDelete();
			else if (this.IsNote)
			{
				AnalyticsTracker.CountNoteDelete();

				// This note might have voice associated with it.
				// Delete the voice file if there is one, ignoring errors.
				try
				{
					// Uses the StorageFolder directly, so this lookup only works when the library
					// is local.
					StorageFolder bookFolder = await cardTree.Library.LibraryFolder.GetFolderAsync(book.Key);
					// The mark filename is the id.
					string markFileName = VoiceNoteService.GetFileNameFromBookref(this.Bookref);
					// A missing file throws here. The catch below treats that the same as "no
					// voice note".
					StorageFile markFile = await bookFolder.GetFileAsync(markFileName);
					await markFile.DeleteAsync();
					// Reached only when the delete succeeded, so the counter counts actual
					// removals.
					AnalyticsTracker.CountVoiceNoteDeletion();
				}
				catch (Exception)
				{
				}
			}
			else
				AnalyticsTracker.CountHighlightDelete();

			// Allow the next save or sync to commit the deletion to disk
			this.quote = MarkCard.Deleted;
			// Note and style are cleared along with the quote, so a deleted mark carries only its
			// bookref and times.
			this.note = null;
			this.style = null;
			// The version bump marks the card dirty, so the save request below writes the
			// tombstone.
			this.IncreaseVersion();
			// Not awaited. The deletion is queued and this method returns before it is written.
			RequestSaveAndSynchronizeMarks.AddRequest(cardTree.Library, book.Key, true, false).Forget();
		}

		/// <summary>
		/// Returns the book reference for this bookmark or highlight.
		/// </summary>
		internal string Bookref => this.key;

		// The note attached to the mark.
		internal string Note
		{
			// The setter bumps the version, but MergeNotes writes the field directly and does not.
			get => this.note;
			set
			{
				this.note = value;
				IncreaseVersion();
			}
		}

		/// <summary>
		/// Merges the note of a mark read from the library into this mark.
		/// A deleted mark is restored and takes the library note;
		/// a mark without a note takes the library note;
		/// otherwise the library note is appended to this note.
		/// </summary>
		/// <param name="libraryMark">A mark just read from the library</param>
		internal void MergeNotes(MarkCard libraryMark)
		{
			// A deleted mark has had its style cleared, so the restored mark always gets the
			// current default highlight style.
			if (this.IsDeleted)
			{
				// The original quote is gone, so the restored mark shows this placeholder.
				this.quote = MarkCard.Undeleted;
				if (this.style == null)
					this.style = AppSettings.Readingview_highlightStyle;
				this.note = libraryMark.note;
			}
			else if (!this.IsNote)
			{
				// A bookmark that receives a note is converted into a highlight, so that it
				// renders as a note.
				if (this.style == null)
					this.style = AppSettings.Readingview_highlightStyle;
				this.note = libraryMark.note;
			}
			else
			{
				// If the library note is null this appends an empty body after the separator.
				this.note += "\n-- MERGED --\n" + libraryMark.note;
			}
		}

		// The CSS class name of the style: bb-highlight-style-yellow etc.
		// Bookmarks have no style.
		internal string Style
		{
			// Stored without validation. Null turns the mark into a bookmark unless it is deleted.
			get => this.style;
			set
			{
				this.style = value;
				IncreaseVersion();
			}
		}

		// The saved word used for the label or text highlighted, or null if unavailable.
		internal string Quote => this.quote;

		/// <summary>
		/// Compares the start edge of bookref1 to the start edge of bookref2.
		/// </summary>
		internal static int CompareBookrefsStartToStart(string bookref1, string bookref2, string[] sections)
		{
			// Positive when bookref1 starts later in the book, in the section order given by
			// sections.
			return MarkEdge.GetStartEdge(bookref1).Compare(MarkEdge.GetStartEdge(bookref2), sections);
		}

		/// <summary>
		/// Compares book reference start edge of book1 to end edge of book2.
		/// </summary>
		internal static int CompareBookrefsStartToEnd(string bookref1, string bookref2, string[] sections)
		{
			MarkEdge startEdge1 = MarkEdge.GetStartEdge(bookref1);
			MarkEdge endEdge2 = MarkEdge.GetEndEdge(bookref2);
			return startEdge1.Compare(endEdge2, sections);
		}

		/// <summary>
		/// Compares book reference end edge of book1 to start edge of book2.
		/// </summary>
		internal static int CompareBookrefsEndToStart(string bookref1, string bookref2, string[] sections)
		{
			MarkEdge endEdge1 = MarkEdge.GetEndEdge(bookref1);
			MarkEdge startEdge2 = MarkEdge.GetStartEdge(bookref2);
			return endEdge1.Compare(startEdge2, sections);
		}

		/// <summary>
		/// Compares book reference end edge of book1 to end edge of book2.
		/// </summary>
		internal static int CompareBookrefsEndToEnd(string bookref1, string bookref2, string[] sections)
		{
			MarkEdge endEdge1 = MarkEdge.GetEndEdge(bookref1);
			MarkEdge endEdge2 = MarkEdge.GetEndEdge(bookref2);
			return endEdge1.Compare(endEdge2, sections);
		}

		/// <summary>
		/// Compares bookrefs when inserting a mark into a map.
		/// </summary>
		/// <param name="bookref1">the mark being inserted</param>
		/// <param name="bookref2">the existing mark used as comparator</param>
		/// <param name="sections">section key list</param>
		/// <returns>-1, 0, 1</returns>
		internal static int CompareBookrefsFuzzy(string bookref1, string bookref2, string[] sections)
		{
			// Identical strings skip parsing both edges.
			if (bookref1 == bookref2)
				return 0;

			// The mark being inserted is ahead if its end is ahead of any portion of the compared.
			if (MarkEdge.GetEndEdge(bookref1).Compare(MarkEdge.GetStartEdge(bookref2), sections) <= 0)
				return -1;

			// The mark being inserted is behind if its start is behind any portion of the compared.
			if (MarkEdge.GetStartEdge(bookref1).Compare(MarkEdge.GetEndEdge(bookref2), sections) >= 0)
				return 1;

			// Otherwise the mark being inserted overlaps some part of the compared.
			return 0;
		}

		/// <summary>
		/// Compares book references.
		/// </summary>
		/// <param name="bookref1">lead bookref</param>
		/// <param name="bookref2">trailing bookref</param>
		/// <param name="sections">section key list</param>
		/// <returns>-1, 0, 1</returns>
		internal static int CompareBookrefs(string bookref1, string bookref2, string[] sections)
		{
			int direction;
			// Identical strings short-circuit and avoid parsing edges.
			if (bookref1 == bookref2)
			{
				direction = 0;
			}
			else
			{
				// First check the start edges.
				MarkEdge startEdge1 = MarkEdge.GetStartEdge(bookref1);
				MarkEdge startEdge2 = MarkEdge.GetStartEdge(bookref2);
				// Two marks with the same start are then ordered by end, so the shorter one comes
				// first.
				direction = startEdge1.Compare(startEdge2, sections);
				if (direction == 0)
				{
					// Then, if the start is tied, check the end edges.
					MarkEdge endEdge1 = MarkEdge.GetEndEdge(bookref1);
					MarkEdge endEdge2 = MarkEdge.GetEndEdge(bookref2);
					direction = endEdge1.Compare(endEdge2, sections);
				}
			}
			// Returns 0 only when both edges match, so distinct ranges never tie.
			return direction;
		}

		// Compares the bookrefs of this and that marks.
		internal int CompareBookrefs(MarkCard that, string[] sections) => MarkCard.CompareBookrefs(this.Bookref, that.Bookref, sections);

		// Collects mark values for use to help read back malformed cards.
		internal override void CollectKnownValues() { }

		// Reads this from compact JSON.
		internal override bool Read(JsonParser json)
		{
			// An empty object still reaches ReadObjectEnd, and every field not read stays at its
			// default.
			if (json.ReadObjectStart())
			do
			{
				switch (json.ReadKeyName())
				{
					// Assigns the field directly, bypassing SetTimeLoaded.
					case "time": this.timeLoaded = json.ReadDateTime(); break;
					case "dm": this.SetTimeModified(json.ReadDateTime(), false); break;
					case "bookref": this.key = json.ReadString(); break;
					case "quote": this.quote = json.ReadString(); break;
					case "style": this.style = json.ReadString(); break;
					case "note": this.note = json.ReadString(); break;
					// Unknown keys are consumed and dropped, so newer files still load.
					default: json.ReadValue(); break;
				}
			}
			while (json.ReadComma());
			// Called even when the start token was missing.
			json.ReadObjectEnd();

			// Guarantees modified ≥ created, whatever order the keys arrive in.
			if (this.TimeModified < this.timeLoaded)
				this.SetTimeModified(this.timeLoaded, false);

			// Always true: malformed input is not reported here.
			return true;
		}

		// Writes this to compact JSON.
		internal override void Write(JsonWriter json)
		{
			json.WriteObjectStart();
			// Null fields are still written, so Read restores the same null state.
			json.WriteTimeValue("time", this.TimeLoaded);
			json.WriteTimeValue("dm", this.TimeModified);
			json.WriteStringValue("bookref", this.Bookref);
			json.WriteStringValue("quote", this.quote);
			json.WriteStringValue("style", this.style);
			json.WriteStringValue("note", this.note);
			json.WriteObjectEnd();
		}

		/// <summary>
		/// Returns the full mark style class.
		/// </summary>
		/// <param name="style">yellow etc</param>
		/// <returns>bbr-mark-style-yellow etc</returns>
		private static string GetMarkStyleClass(string style) =>
			"bbr-mark-style-" + style;


		/// <summary>
		/// Returns the html generated from the specified mark text.
		/// </summary>
		/// <param name="text">text of the form from a book page</param>
		/// <param name="maxParagraphs">maximum paragraphs to emit before clipping with '...'</param>
		/// <returns>the quotation converted from text to html</returns>
		private static string GetHtmlFromPlainText(string text, int maxParagraphs)
		{
			// A null text makes Split throw, so callers must pass non-null.
			string html = "";
			// Each '\n' separates paragraphs, so "a\nb" yields two divs.
			string[] paragraphs = text.Split('\n');
			for (int iPar = 0; iPar < paragraphs.Length; iPar++)
			{
				// Each paragraph is escaped before it is wrapped, so text from the book cannot
				// inject markup.
				html += "<div class=\"p\">" + MarkCard.Entititize(paragraphs[iPar]) + "</div>";
				// Zero means no limit. With a limit of 3 and 5 paragraphs, three are shown and
				// then "...".
				if (maxParagraphs != 0 && iPar + 1 == maxParagraphs)
				{
					html += "<div class=\"p\">...</div>";
					// When the text has exactly maxParagraphs paragraphs the ellipsis is still
					// added.
					break;
				}
			}
			return html;
		}

		/// <summary>
		/// Protect HTML contents from tampering when raw html is emitted.
		/// </summary>
		/// <param name="text">the text needing protection.</param>
		/// <returns>the text with html special characters escaped</returns>
		internal static string Entititize(string text) =>
			text.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");

		/// <summary>
		/// Returns the text of this mark or bookmark without reference to any page.
		/// </summary>
		/// <param name="book">the book owning this mark</param>
		/// <param name="withBookInfo">include title and author</param>
		/// <returns>mark description text</returns>
		internal string GetMarkPlainText(ABookCard book, bool withBookInfo)
		{
			StringBuilder text = new StringBuilder();
			this.AppendMarkPlainText(text, book, withBookInfo);
			return text.ToString();
		}

		/// <summary>
		/// Constructs and returns the plain text of this mark or bookmark without reference to any page.
		/// </summary>
		/// <param name="text">the text being appended</param>
		/// <param name="book">the source book</param>
		/// <param name="withBookInfo">include title and author</param>
		internal void AppendMarkPlainText(StringBuilder text, ABookCard book, bool withBookInfo)
		{
			// Write the book header.
			if (withBookInfo)
			{
				text.Append(LocalizationService.GetString("library_book"));
				text.Append(": ");
				text.Append(book.Title);
				text.Append("\n");
				text.Append(LocalizationService.GetString("library_author"));
				text.Append(": ");
				text.Append(book.FirstAuthor);
				text.Append("\n");
				text.Append("========================================\n");
			}

			// Write the time the mark was made.
			string timeText = this.TimeLoaded.Year + "/" + this.TimeLoaded.Month + "/" + this.TimeLoaded.Day;

			// Construct the begin tag according to the type of mark.
			if (this.IsBookmark)
			{
				// Bookmarks are clipped to three paragraphs. Highlights are shown whole.
				int maxParagraphs = 3;
				text.Append("### ");
				text.Append(LocalizationService.GetString("library_bookmark"));
				text.Append(' ');
				text.Append(timeText);
				text.Append('\n');

				// Append this many lines of the quoted text.
				if (this.quote != null)
				{
					string[] paragraphs = this.quote.Split('\n');
					for (int iPar = 0; iPar < paragraphs.Length; iPar++)
					{
						text.Append(paragraphs[iPar]);
						text.Append("\n");
						// A fourth line "..." follows after three paragraphs, even when there were
						// exactly three.
						if (iPar + 1 == maxParagraphs)
						{
							text.Append("...\n");
							break;
						}
					}
				}
			}
			else
			{
				// Everything that is not a bookmark, including deleted marks, renders as a
				// highlight.
				text.Append("*** ");
				text.Append(LocalizationService.GetString("library_highlight"));
				text.Append(' ');
				text.Append(timeText);
				text.Append('\n');
				// Append the quoted text.
				if (this.quote != null)
				{
					text.Append(this.quote);
					text.Append("\n");
				}

				// Append the note if any.
				if (this.note != null)
				{
					text.Append(">>> ");
					text.Append(LocalizationService.GetString("library_note"));
					text.Append(":\n");
					text.Append(this.note);
					text.Append("\n");
				}
			}
		}


		/// <summary>
		/// Constructs the html to display this mark or bookmark without reference to any page,
		/// for footnote display.
		/// </summary>
		/// <param name="book">the book owning this mark</param>
		/// <param name="withBookInfo">include title and author</param>
		/// <returns>html string suitable for webView</returns>
		internal string GetMarkHtml(ABookCard book, bool withBookInfo)
		{
			var html = new StringBuilder();
			this.AppendMarkHtml(html, book, withBookInfo);
			return html.ToString();
		}

		/// <summary>
		/// Constructs the html to display this mark or bookmark without reference to any page,
		/// for footnote display.
		/// </summary>
		/// <param name="html">the html being appended</param>
		/// <param name="book">the book owning this mark</param>
		/// <param name="withBookInfo">include title and author</param>
		internal void AppendMarkHtml(StringBuilder html, ABookCard book, bool withBookInfo)
		{
			// Write the book header.
			if (withBookInfo)
			{
				html.Append("<h2>");
				html.Append(LocalizationService.GetString("library_book"));
				html.Append(": ");
				// A null title or author is rendered as empty rather than throwing in Entititize.
				html.Append(MarkCard.Entititize(book.Title ?? string.Empty));
				html.Append("</h2>");
				html.Append("<h2>");
				html.Append(LocalizationService.GetString("library_author"));
				html.Append(": ");
				html.Append(MarkCard.Entititize(book.FirstAuthor ?? string.Empty));
				html.Append("</h2>");
				html.Append("<br />");
			}

			bool isNote = this.IsNote;
			bool isBookmark = this.IsBookmark;

			// Get the words used in the begin tag.
			string markName = isBookmark ? LocalizationService.GetString("library_bookmark") : LocalizationService.GetString("library_highlight");
			string timeText = this.TimeLoaded.Year + "/" + this.TimeLoaded.Month + "/" + this.TimeLoaded.Day;

			// A bookmark is clipped to three paragraphs. A null quote is skipped, as in AppendMarkView.
			string quoteHtml = this.quote == null ? null : MarkCard.GetHtmlFromPlainText(this.quote, isBookmark ? 3 : 0);
			string noteHtml = !isNote ? null : MarkCard.GetHtmlFromPlainText(this.note, 0);

			// Build the display: the begin tag, the quote and the note if any.
			html.Append("<div><b>");
			html.Append(markName);
			html.Append("</b> ");
			html.Append(timeText);
			html.Append("</div>");
			html.Append("<blockquote>");
			html.Append(quoteHtml);
			html.Append("</blockquote>");
			if (noteHtml != null)
			{
				// The note is shown only for marks with a note. A highlight without one ends at
				// the blockquote.
				html.Append("<div style=\"border-top: 1px dashed black;\"><b>");
				html.Append(LocalizationService.GetString("library_note"));
				html.Append(":</b> <i>");
				html.Append(noteHtml);
				html.Append("</i></div>");
			}
		}
		/// <summary>
		/// Constructs the html to display this mark or bookmark without reference to any page,
		/// in the Readingview horizontal page source drawer.
		/// </summary>
		internal void AppendMarkView(StringBuilder html)
		{
			bool isNote = this.IsNote;
			bool isBookmark = this.IsBookmark;
			char symbolChar;
			string symbolCssClass;
			if (isBookmark)
			{
				// Bookmarks get an extra CSS class on the symbol so that they can be styled apart
				// from highlights.
				symbolChar = '\x26CA';		// Turned black shogi piece.
				symbolCssClass = " symbol-tag";
			}
			else
			{
				// These code points lie in the private use area, so they need a symbol font to
				// display.
				symbolChar = isNote ? '\xE1C2' : '\xE193';     // edit, font bold.
				symbolCssClass = "";
			}

			string typeCssClass;
			if (isBookmark)
			{
				typeCssClass = "bookmark";
			}
			else
			{
				// A deleted mark has a null style, so this produces the bare prefix
				// "bbr-mark-style-".
				typeCssClass = MarkCard.GetMarkStyleClass(this.style);
			}

			string timeText = this.TimeLoaded.Year + "/" + this.TimeLoaded.Month + "/" + this.TimeLoaded.Day;

			string quoteHtml = this.quote == null ? null : MarkCard.GetHtmlFromPlainText(this.quote, 0);
			string noteHtml = !isNote ? null : MarkCard.GetHtmlFromPlainText(this.note, 0);

			// Build the display after the begin tag.
			html.Append("<div class=\"mark\" data-bbr-mark=\"");
			// The numeric id lets script in the page find this mark again, since it is unique by
			// construction of the creation time.
			html.Append(this.MarkId);
			html.Append("\">");

			html.Append("<div class=\"mark-header\">");
			html.Append("<div class=\"mark-symbol");
			html.Append(symbolCssClass);
			html.Append("\">");
			html.Append(symbolChar);
			html.Append("</div>");
			html.Append(timeText);
			html.Append("<b>");
			// These private-use glyphs are placed as header controls beside the date.
			html.Append('\xE10C');
			html.Append("</b><b>");
			html.Append('\xE0AE');
			html.Append("</b>");
			html.Append("</div>");

			html.Append("<div class=\"");
			// The class is escaped because style comes from stored JSON and is not validated.
			html.Append(MarkCard.Entititize(typeCssClass));
			html.Append("\">");

			if (quoteHtml != null)
			{
				html.Append("<div class=\"mark-quote\">");
				html.Append(quoteHtml);
				html.Append("</div>");
			}

			if (noteHtml != null)
			{
				html.Append("<div class=\"mark-note\">");
				html.Append(noteHtml);
				html.Append("</div>");
			}

			html.Append("</div>");	// mark-style/bookmark class.
			html.Append("</div>"); // mark-class div.
		}
	}
}
