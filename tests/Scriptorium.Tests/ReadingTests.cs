using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Scriptorium.Tests
{
	// Reading a book: search, marks, voice notes, speech, clipboard, PDF pages, table of contents, book layout.
	public class ReadingTests
	{
		/// <summary>
		/// The CSS comment also holds "needle", but the first hit expected is the bold word in the
		/// body, so style text is not searched. The &amp;amp; makes the offset checks count an
		/// entity as one character.
		/// </summary>
		const string styledSection = "<html><head><style>p { color: red } /* needle */</style></head><body><p>Alpha beta</p><p>Gamma &amp; <b>needle</b> one</p></body></html>";
		/// <summary>
		/// Capitalised, so only a case-insensitive search finds it.
		/// </summary>
		const string secondSection = "<html><body><div><p>Second Needle here</p></div></body></html>";

		// A converted book folder as the converters leave it: the manifest's section list and the files.
		static void WriteBook(HostRun run, string key, string[] sections, params (string name, byte[] content)[] files)
		{
			// The manifest is written as JSON by hand, with the key as title and no escaping, so
			// keys and section names must need none.
			string folder = Path.Combine(run.Library, key);
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "BookManifest.json"), "{\n    \"title\":\"" + key + "\",\n    \"sections\":[\n        \"" + string.Join("\",\n        \"", sections) + "\"\n    ]\n}\n");
			foreach (var file in files)
			{
				// Files may sit in subfolders, which are created first.
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file.name)));
				File.WriteAllBytes(Path.Combine(folder, file.name), file.content);
			}
		}

		/// <summary>
		/// Invariant culture, so the host's decimal point parses on any locale.
		/// </summary>
		static float Number(string answer) => float.Parse(answer, System.Globalization.CultureInfo.InvariantCulture);

		static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

		// An EPUB of one chapter, for importing through the host.
		static string WriteEpub(HostRun run) =>
			run.Write("tiny.epub", HostRun.Epub("Needle Book", "Ann Author", "<h1>Chapter One</h1><p>Alpha beta</p><p>Gamma needle one</p>"));

		[Fact]
		public void Search_FlowingBook_FindsAcrossSectionsInOrder_WrapsFromTheMiddle_HonoursCase_AndEnds()
		{
			var run = new HostRun();
			WriteBook(run, "hand", new[] { "Section0.xhtml", "Section1.xhtml" }, ("Section0.xhtml", Utf8(styledSection)), ("Section1.xhtml", Utf8(secondSection)));
			// Four searches: case-insensitive from the start, the same from inside Section1,
			// case-sensitive "Needle", and an absent word.
			run.Run("$s = new BookSearch null \"needle\" \"hand\" \"\" false false", "$s.MoveToNextEntryAsync", "$s.GetQuote 20", "$s.MoveToNextEntryAsync", "$s.MoveToNextEntryAsync", "$s.get_EndOfSearchReached",
				"$s = new BookSearch null \"needle\" \"hand\" \"bbr://Section1.xhtml@/0/1/0/0/0.0\" false false", "$s.MoveToNextEntryAsync", "$s.MoveToNextEntryAsync", "$s.MoveToNextEntryAsync",
				"$s = new BookSearch null \"Needle\" \"hand\" \"\" true false", "$s.MoveToNextEntryAsync", "$s.MoveToNextEntryAsync",
				"$s = new BookSearch null \"zebra\" \"hand\" \"\" false false", "$s.MoveToNextEntryAsync", "$s.get_EndOfSearchReached");
			const string first = "\"bbr://Section0.xhtml@/0/1/0/1/1/0.0-/0/1/0/1/1/0.6\"", second = "\"bbr://Section1.xhtml@/0/1/0/0/0/0.7-/0/1/0/0/0/0.13\"";
			// From the start: the bold needle at 0–6, then "Needle" at 7–13 after "Second ", then
			// an empty answer and the end flag. Starting in Section1, the search finds that hit,
			// wraps to Section0, then ends. The case-sensitive search finds only Section1.
			Assert.Equal(new[] { "BookSearch", first, "\"Gamma & <bold>needle</bold> one\"", second, "\"\"", "true",
				"BookSearch", second, first, "\"\"",
				"BookSearch", second, "\"\"",
				"BookSearch", "\"\"", "true" }, run.Answers.Take(16));
		}

		[Fact]
		public void Search_AQueryOfOneSpace_FindsTheBlanksBetweenWords()
		{
			var run = new HostRun();
			WriteBook(run, "hand", new[] { "Section0.xhtml" }, ("Section0.xhtml", Utf8(styledSection)));
			run.Run("$s = new BookSearch null \" \" \"hand\" \"\" false false", "$s.MoveToNextEntryAsync", "$s.GetQuote 3",
				"$s.MoveToNextEntryAsync", "$s.GetQuote 3", "$s.MoveToNextEntryAsync");
			// The first blank follows "Alpha" at offset 5. A three-character quote shows the blank
			// in bold and the two characters after it.
			Assert.Equal(new[] { "BookSearch", "\"bbr://Section0.xhtml@/0/1/0/1/0.5-/0/1/0/1/0.6\"", "\"<bold> </bold>be\"" }, run.Answers.Take(3));
			// A quote that reads past "&amp;" leaves the next blank of that paragraph where it is.
			Assert.Equal("\"bbr://Section0.xhtml@/0/1/0/1/1.7-/0/1/0/1/1.8\"", run.Answers[5]);
		}

		[Fact]
		public void Search_PdfBook_FindsOnALaterPage_QuotesItsRun_AndWraps()
		{
			var run = new HostRun();
			WriteBook(run, "pdfbook", new[] { "PDF" }, ("Tiny.pdf", HostRun.Pdf()));
			run.Run("$s = new BookSearch null \"NEEDLE\" \"pdfbook\" \"bbr://PDF@/0/0.0\" false false", "$s.MoveToNextEntryAsync", "$s.GetQuote 20", "$s.MoveToNextEntryAsync",
				"$s = new BookSearch null \"e\" \"pdfbook\" \"bbr://PDF@/1/0.20\" false false", "$s.MoveToNextEntryAsync", "$s.MoveToNextEntryAsync");
			// "Page two has the " is 17 characters, so the hit is 17–23 and the quote is the whole
			// run; the next move ends instead of wrapping. Searching "e" from offset 20 finds the
			// e at 22 in "needle", then wraps to offset 1 of page 0.
			Assert.Equal(new[] { "BookSearch", "\"bbr://PDF@/1/0.17-/1/0.23\"", "\"Page two has the needle word.\"", "\"\"",
				"BookSearch", "\"bbr://PDF@/1/0.22-/1/0.23\"", "\"bbr://PDF@/0/0.1-/0/0.2\"" }, run.Answers.Take(7));
		}

		[Fact]
		public void Marks_AreCreatedInBookOrder_Changed_Deleted_Exported_AndSaved()
		{
			var run = new HostRun();
			// Marks are created out of book order: needle first, then Alpha, then a bookmark on
			// the heading.
			run.Run("$key = CardTree2.DownloadBookAsync null file:" + WriteEpub(run) + " null $tree $lib $cache", "$book = $tree.GetDataItemFromKey $key",
				"$book.EnsureMarksLoadedAsync $tree [\"Section0.xhtml\"]", "$book.MarkCount",
				"$late = $book.CreateMark $tree \"bbr://Section0.xhtml@/0/1/0/3/2.6-/0/1/0/3/2.12\" \"1\" \"needle\" null",
				"$early = $book.CreateMark $tree \"bbr://Section0.xhtml@/0/1/0/2/1.0-/0/1/0/2/1.5\" \"2\" \"Alpha\" \"first note\"",
				"$mark = $book.CreateMark $tree \"bbr://Section0.xhtml@/0/1/0/1/1.0\" null \"Chapter One\" null",
				"$first = $book.GetMarkByIndex 0", "$first.Quote", "$last = $book.GetMarkByIndex 2", "$last.Quote",
				"$late.SetNote \"later note\" $book $tree", "$early.SetStyle \"3\" $book $tree", "$book.DeleteMarkAsync $tree $mark", "$mark.Quote",
				"$book.GetMarksPlainText", "$book.GetMarksHtml", "$book.GetMarkClosestToRange \"bbr://Section0.xhtml@/0/1/0/3/1.0\" false", "wait 1000");
			List<string> answers = run.Answers;
			Assert.Equal("0", answers[3]);
			// Index 0 is the heading mark and index 2 the needle mark, so marks are kept in book
			// order, not creation order.
			Assert.Equal(new[] { "card(bbr://Section0.xhtml@/0/1/0/1/1.0)", "\"Chapter One\"", "card(bbr://Section0.xhtml@/0/1/0/3/2.6-/0/1/0/3/2.12)", "\"needle\"" }, answers.GetRange(7, 4));
			// A deleted mark stays as a tombstone whose quote is ?DELETED?.
			Assert.Equal("\"?DELETED?\"", answers[14]);
			// The plain text starts with the book title and lists each live mark's quote and note;
			// the deleted heading mark is left out.
			Assert.Matches(@"^""Book: Needle Book\\n.*\\nAlpha\\n>>> Note:\\nfirst note\\n.*\\nneedle\\n>>> Note:\\nlater note\\n.*""$", answers[15]);
			Assert.DoesNotContain("Chapter One", answers[15]);
			Assert.Contains("<blockquote><div class=\\\"p\\\">Alpha</div></blockquote>", answers[16]);
			// The closest mark to /0/1/0/3/1.0 is the Alpha mark before it, not the needle mark
			// after it or the deleted one.
			Assert.Equal("card(bbr://Section0.xhtml@/0/1/0/2/1.0-/0/1/0/2/1.5)", answers[17]);
			string saved = File.ReadAllText(Path.Combine(run.Library, answers[0].Trim('"'), "Marks.json"));
			// The saved file keeps the tombstone and book order, with the changed style and note.
			Assert.Matches("^\\{\"marksFormatVersion\":\"1.0\",\"marks\":\\[\\{[^}]*\"bookref\":\"bbr://Section0.xhtml@/0/1/0/1/1.0\",\"quote\":\"\\?DELETED\\?\"\\},"
				+ "\\{[^}]*\"quote\":\"Alpha\",\"style\":\"3\",\"note\":\"first note\"\\},\\{[^}]*\"quote\":\"needle\",\"style\":\"1\",\"note\":\"later note\"\\}\\]\\}$", saved);

			// Marks made a second apart keep ids 2 s apart, and a bookmark without a quote is listed.
			run.Run("$book = $tree.GetDataItemFromKey " + answers[0], "$book.EnsureMarksLoadedAsync $tree [\"Section0.xhtml\"]",
				"$one = $book.CreateMark $tree \"bbr://Section0.xhtml@/0/1/0/2/1.6\" null null null", "wait 1000", "$two = $book.CreateMark $tree \"bbr://Section0.xhtml@/0/1/0/3/1.0\" \"1\" \"Gamma\" null",
				"$one.MarkId", "$two.MarkId", "$book.GetMarksHtml");
			// Answers 5 and 6 of this second run are the ids of two marks made with a 1000 ms wait
			// between them.
			Assert.True(long.Parse(run.Answers[6]) - long.Parse(run.Answers[5]) >= 2000);
			// The mark made without style or quote is listed as a bookmark.
			Assert.Contains("<li><div><b>Bookmark</b>", run.Answers[7]);
		}

		[Fact]
		public void VoiceNote_RecordsWithPause_Exists_Plays_AndARecordingWithoutItsMarkIsRecovered()
		{
			var run = new HostRun();
			const string bookref = "bbr://Section0.xhtml@/0/1/0/2/1.0-/0/1/0/2/1.5";
			// Records a voice note for the Alpha mark with a 300 ms pause, then checks that it
			// exists, plays it, and updates voice notes.
			run.Run("$key = CardTree2.DownloadBookAsync null file:" + WriteEpub(run) + " null $tree $lib $cache", "$book = $tree.GetDataItemFromKey $key",
				"$book.EnsureMarksLoadedAsync $tree [\"Section0.xhtml\"]", "$mark = $book.CreateMark $tree \"" + bookref + "\" \"1\" \"Alpha\" null",
				"VoiceNoteService.StartVoiceRecording $lib $key $mark $book $tree", "wait 500", "VoiceNoteService.IsVoiceRecording",
				"VoiceNoteService.PauseVoiceRecording", "VoiceNoteService.IsVoiceRecordingPaused", "wait 300", "VoiceNoteService.ResumeVoiceRecording", "VoiceNoteService.IsVoiceRecordingPaused",
				"VoiceNoteService.StopVoiceRecording", "wait 500", "VoiceNoteService.IsVoiceRecording", "$mark.Note",
				"VoiceNoteService.VoiceRecordExistsAsync $lib $key \"" + bookref + "\"", "VoiceNoteService.VoiceRecordExistsAsync $lib $key \"bbr://Section0.xhtml@/0/1/0/9.0\"",
				"VoiceNoteService.PlayVoiceRecordAsync $lib $key \"" + bookref + "\"", "wait 1000", "$tree.UpdateVoiceNotesAsync $book", "$book.MarkCount");
			List<string> answers = run.Answers;
			// In order: recording, pause, paused, wait, resume, not paused, stop, wait, not
			// recording, the mark's note set to …, a record for the mark, and none for another
			// bookref.
			Assert.Equal(new[] { "true", "null", "true", null, "null", "false", "null", null, "false", "\"…\"", "true", "false" }, answers.GetRange(6, 12));
			// Updating voice notes keeps the single mark.
			Assert.Equal("1", answers[^1]);
			string key = answers[0].Trim('"');
			string recording = Path.Combine(run.Library, key, "Section0.xhtml$_0_1_0_2_1.0-_0_1_0_2_1.5.mp3");
			// Playback reports the recording's size in bytes.
			Assert.Contains("play .mp3 " + new FileInfo(recording).Length + " bytes", run.Output);

			// Both recordings have lost their marks: the book has none left.
			File.Delete(Path.Combine(run.Library, key, "Marks.json"));
			// Copies the recording under a second bookref, so two recordings exist without marks.
			File.Copy(recording, Path.Combine(run.Library, key, "Section0.xhtml$_0_1_0_1_1.0.mp3"));
			run.Run("$book = $tree.GetDataItemFromKey \"" + key + "\"", "$book.EnsureMarksLoadedAsync $tree [\"Section0.xhtml\"]", "$tree.UpdateVoiceNotesAsync $book",
				"$book.MarkCount", "$recovered = $book.GetMarkByIndex 0", "$recovered.Bookref", "$recovered.Quote", "$recovered.Note");
			// Both recordings come back as marks. The first in book order is the copied one at
			// /0/1/0/1/1.0, with a recovered quote and the note ….
			Assert.Equal(new[] { "2", "card(bbr://Section0.xhtml@/0/1/0/1/1.0)", "\"bbr://Section0.xhtml@/0/1/0/1/1.0\"", "\"Voice Record Recovered\"", "\"…\"" }, run.Answers.GetRange(3, 5));
		}

		[Fact]
		public void Speak_PlaysWhatTheSynthesizerMade_AndAFailedSynthesisPlaysNothing()
		{
			var run = new HostRun();
			// The second Speak passes null.
			run.Run("$speech = new VoiceNoteService", "$speech.Speak \"Hello reader\"", "$player = $speech.media", "$player.CurrentState", "$speech.Speak null");
			// The player is stopped when its state is read.
			Assert.Equal("Stopped", run.Answers[3]);
			// Exactly one wav was played, so the null synthesis played nothing.
			Assert.Single(run.Output.Split('\n'), line => line.StartsWith("play audio/wav "));
		}

		[Fact]
		public void Clipboard_TakesTextWithWindowsLineBreaks_AndTheHtmlAsFragment()
		{
			var run = new HostRun();
			run.Run("ClipboardHelper.CopyToClipboard \"line one\\nline two\" \"<b>quote</b>\"");
			// The line break becomes \r\n, which the output shows escaped.
			Assert.Contains("clipboard text line one\\r\\nline two\n", run.Output);
			// The HTML is put in the clipboard HTML format: a Version:0.9 header, then the
			// fragment between StartFragment and EndFragment markers.
			Assert.Matches(@"clipboard html Version:0\.9\\r\\n.*<!--StartFragment--><b>quote</b><!--EndFragment-->", run.Output);
			// A successful copy shows no message.
			Assert.DoesNotContain("showOkMessage", run.Output);
		}

		[Fact]
		public void Clipboard_AFailedCopyShowsTheCopyErrorWithTheReason()
		{
			var shown = new List<ShowOkMessageEvent>();
			// Collects every showOkMessage event raised during the copy.
			HtmlBridge.Declare("showOkMessage", (sender, e) => shown.Add((ShowOkMessageEvent)e));
			// Makes the clipboard throw this exception until it is reset.
			Windows.ApplicationModel.DataTransfer.Clipboard.SetStandInFailure(new UnauthorizedAccessException("held by another program"));
			try
			{
				ClipboardHelper.CopyToClipboard("text", "<b>html</b>");
			}
			finally
			{
				// Reset in finally, so a failing copy does not leave the clipboard broken for
				// other tests.
				Windows.ApplicationModel.DataTransfer.Clipboard.SetStandInFailure(null);
			}
			// The copy error shows its resource id with the exception's message as the argument.
			Assert.Equal(("application_copyError", "held by another program"), (shown.Single().MessageResourceId, shown.Single().MessageArg1));
		}

		[Fact]
		public void PdfBook_LoadsPages_DrawsAPageFittedToTheFrame_AndLaysOutItsTextRuns()
		{
			var run = new HostRun();
			WriteBook(run, "pdfbook", new[] { "PDF" }, ("Tiny.pdf", HostRun.Pdf()));
			run.Run("$pdf = new PdfBook2", "$pdf.LoadPdfBookAsync $lib \"pdfbook\"", "$pdf.PageImageCount",
				"$page = $pdf.GetPageImageAsync 0 300 400", "$page.PageImageWidth", "$page.PageImageHeight", "$page.PageImage",
				"$runs = $pdf.GetTextLayoutAsync 0 1000 1000", "$first = $runs.get_Item 0", "$first.Text", "$first.X", "$first.Y",
				"$second = $runs.get_Item 1", "$second.Text", "$second.Y");
			List<string> answers = run.Answers;
			// The PDF loads and has two pages.
			Assert.Equal(new[] { "true", "2" }, answers.GetRange(1, 2));
			// Fitting to 400 pixels high gives a width of 400 × 420 / 595 = 282.35, truncated to
			// 282.
			Assert.Equal(400 * 420 / 595, (int)Number(answers[4]));
			Assert.Equal("400", answers[5]);
			Assert.StartsWith("\"url(data:jpg;base64,", answers[6]);
			byte[] jpeg = Convert.FromBase64String(answers[6].Substring("\"url(data:jpg;base64,".Length).TrimEnd('"', ')'));
			var picture = StbImageSharp.ImageResult.FromMemory(jpeg, StbImageSharp.ColorComponents.Grey);
			// The decoded JPEG is 282 by 400, and its dark pixels show that text was drawn.
			Assert.Equal((282, 400), (picture.Width, picture.Height));
			Assert.Contains(picture.Data, pixel => pixel < 100);
			// Two text runs in a 1000 by 1000 frame; the first run's text keeps its trailing
			// space.
			Assert.Equal(new[] { "[TextRun, TextRun]", "TextRun", "\"Hello reading world. \"" }, answers.GetRange(7, 3));
			// The first run starts 50 to 70 units from the left.
			Assert.InRange(Number(answers[10]), 50f, 70f);
			Assert.Equal("\"Second line here.\"", answers[13]);
			// The second line lies lower, so its Y is larger.
			Assert.True(Number(answers[14]) > Number(answers[11]));
		}

		[Fact]
		public void TableOfContents_IsNestedHtml_FromAnNcxInASubfolder_AndEmptyWhenMissing()
		{
			var run = new HostRun();
			WriteBook(run, "hand", new[] { "Section0.xhtml" }, ("sub/toc.ncx", Utf8("<ncx xmlns=\"http://www.daisy.org/z3986/2005/ncx/\"><navMap><navPoint><navLabel><text>Chapter 1 &amp; 2</text></navLabel><content src=\"Section0.xhtml\"/>"
				+ "<navPoint><navLabel><text>Part A</text></navLabel><content src=\"Section0.xhtml#a\"/></navPoint></navPoint><navPoint><navLabel><text>End</text></navLabel></navPoint></navMap></ncx>")));
			run.Run("NcxReader.LoadNcxAsync $lib \"hand\" \"sub/toc.ncx\"", "NcxReader.LoadNcxAsync $lib \"hand\" \"Missing.ncx\"");
			// Nested navPoints go into a navpoint-sublist, and the label keeps &amp; escaped. A
			// navPoint without content gets an empty title, and src is kept unchanged although the
			// NCX sits in sub/. A missing NCX gives an empty string.
			Assert.Equal(new[] { "\"<div class='navpoint'><div class='navpoint-link' title='Section0.xhtml'>Chapter 1 &amp; 2</div><div class='navpoint-sublist'>"
				+ "<div class='navpoint'><div class='navpoint-link' title='Section0.xhtml#a'>Part A</div></div></div></div><div class='navpoint'><div class='navpoint-link' title=''>End</div></div>\"", "\"\"" },
				run.Answers.Take(2));
		}

		[Fact]
		public void BookLayout_ReadsTheCharacterCountsAConverterWrote_AndIsNullWithoutTheFile()
		{
			var run = new HostRun();
			run.Run("$key = CardTree2.DownloadBookAsync null file:" + WriteEpub(run) + " null $tree $lib $cache", "$folder = $lib.GetFolderAsync $key",
				"$layout = BookLayout.LoadAsync $folder", "$layout.characterCounts", "BookLayout.LoadAsync $cache");
			List<string> answers = run.Answers;
			string written = File.ReadAllText(Path.Combine(run.Library, answers[0].Trim('"'), "BookLayout.json"));
			// The counts read back equal the one number the converter wrote.
			Assert.Equal("[" + System.Text.RegularExpressions.Regex.Match(written, @"""characterCounts"": \[ *(\d+)\]").Groups[1].Value + "]", answers[3]);
			// The cache folder has no BookLayout.json, so loading gives null.
			Assert.Equal("null", answers[4]);
		}

		[Fact]
		public void MarkEdges_OrderBySectionThenPath_AndAnAncestorByWhereItsOffsetCounts()
		{
			// Sign of the start-edge comparison, with intro.xhtml and notes.xhtml as the book's
			// named sections.
			int Compare(string bookref1, string bookref2) => Math.Sign(MarkEdge.GetStartEdge(bookref1).Compare(MarkEdge.GetStartEdge(bookref2), new[] { "intro.xhtml", "notes.xhtml" }));
			// Section2 comes before Section10, so section numbers compare as numbers, not as text.
			Assert.Equal(-1, Compare("bbr://Section2.xhtml@/0/1/9.0", "bbr://Section10.xhtml@/0/1/0.0"));
			// notes.xhtml comes after intro.xhtml, whatever their paths.
			Assert.Equal(1, Compare("bbr://notes.xhtml@/0/1/0.0", "bbr://intro.xhtml@/0/1/9.0"));
			// On the same element, an offset after '.' comes before one after ':'.
			Assert.Equal(-1, Compare("bbr://Section0.xhtml@/0/1/2.7", "bbr://Section0.xhtml@/0/1/2:0"));
			// A '.' offset on an element comes before the element's children.
			Assert.Equal(-1, Compare("bbr://Section0.xhtml@/0/1/2.3", "bbr://Section0.xhtml@/0/1/2/4.0"));
			// A ':' offset comes after the element's children.
			Assert.Equal(1, Compare("bbr://Section0.xhtml@/0/1/2:0", "bbr://Section0.xhtml@/0/1/2/4.0"));
			// Between two ':' offsets, 5 sorts before 0.
			Assert.Equal(-1, Compare("bbr://Section0.xhtml@/0/1/2:5", "bbr://Section0.xhtml@/0/1/2:0"));
			// A later sibling comes after all of an earlier sibling's descendants.
			Assert.Equal(-1, Compare("bbr://Section0.xhtml@/0/1/2/4.9", "bbr://Section0.xhtml@/0/1/3.0"));
		}

		[Fact]
		public void MergedMarks_KeepBothSidesInOrder_ANewerTombstoneWins_AndTheListSurvivesWritingAndReading()
		{
			// Parses a mark list wrapped in the marks file's envelope.
			List<MarkCard> Read(string marks) => MarkCollection.ReadMarkList(new JsonParser(new StringReader("{\"marksFormatVersion\":\"1.0\",\"marks\":[" + marks + "]}")));
			const string a = "{\"time\":1000,\"dm\":1000,\"bookref\":\"bbr://Section0.xhtml@/0/1/0.0\",\"quote\":\"A\",\"style\":\"1\"}";
			const string b = "{\"time\":2000,\"dm\":2000,\"bookref\":\"bbr://Section0.xhtml@/0/1/1.0\",\"quote\":\"B\"}";
			// The library has A and a tombstone for the Section1 mark with dm 5000; the device has
			// B and the live Section1 mark C with dm 4000.
			List<MarkCard> library = Read(a + ",{\"time\":3000,\"dm\":5000,\"bookref\":\"bbr://Section1.xhtml@/0/1/0.0\",\"quote\":\"?DELETED?\"}");
			List<MarkCard> device = Read(b + ",{\"time\":3000,\"dm\":4000,\"bookref\":\"bbr://Section1.xhtml@/0/1/0.0\",\"quote\":\"C\",\"style\":\"1\",\"note\":\"n\"}");

			MarkCollection.MergeMarks(library, device, new[] { "Section0.xhtml", "Section1.xhtml" }, out bool libraryNeedsUpdate, out bool deviceNeedsUpdate, out var voiceActions);
			// The device list gains A, keeps B, and replaces C with the tombstone, whose dm of
			// 5000 is newer than 4000, all in book order.
			Assert.Equal(new[] { "A", "B", "?DELETED?" }, device.Select(mark => mark.Quote));
			// Each side lacked something, so both need an update.
			Assert.True(libraryNeedsUpdate && deviceNeedsUpdate);
			// The tombstoned mark's voice recording is to be deleted from the device.
			Assert.Equal((MarkCollection.VoiceRecordActionType.DeleteFromDevice, "bbr://Section1.xhtml@/0/1/0.0"), (voiceActions.Single().ActionType, voiceActions.Single().Bookref));

			var written = new StringWriter();
			MarkCollection.WriteMarkList(new JsonWriter(written), device);
			// Written and read back, each mark keeps its quote, style and note, and missing ones
			// read as empty.
			Assert.Equal(new[] { "A|1|", "B||", "?DELETED?||" }, MarkCollection.ReadMarkList(new JsonParser(new StringReader(written.ToString()))).Select(mark => mark.Quote + "|" + mark.Style + "|" + mark.Note));
			// The written JSON repeats A and B exactly, in their input field order.
			Assert.StartsWith("{\"marksFormatVersion\":\"1.0\",\"marks\":[" + a + "," + b + ",", written.ToString());
		}
	}
}
