/*
 * Checks the library model by writing a script of commands, running the host process on a
 * temporary data folder through HostRun, and reading both the answers it prints and the JSON files
 * it leaves under the library folder. Most tests start from TwoBooks, which writes two book
 * folders before the host's first start so that the host's scan turns them into cards beside the
 * book it adds on a fresh start. The checks index Answers by command position, so adding or
 * removing a command shifts every later index. The last two tests call the model types in-process
 * without the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Scriptorium.Tests
{
	// The library model (CardTree2 and what it rests on), run through the host as the interface ran it.
	public class LibraryTests
	{
		/// <summary>
		/// A minimal FictionBook 2 document with one author, a title and one paragraph. AddBook
		/// hashes its UTF-8 bytes to predict the folder key, so any edit to this text changes the
		/// expected key.
		/// </summary>
		const string Fb2 = "<?xml version=\"1.0\" encoding=\"utf-8\"?><FictionBook xmlns=\"http://www.gribuser.ru/xml/fictionbook/2.0\">"
			+ "<description><title-info><author><last-name>Doe</last-name></author><book-title>Alpha Tale</book-title><lang>en</lang></title-info></description>"
			+ "<body><section><p>Hello, first book.</p></section></body></FictionBook>";

		// A book folder as the import leaves it, made by hand: only its manifest.
		internal static void Book(HostRun run, string key, string title, string author, string timeLoaded)
		{
			// Only BookManifest.json is written, so the host has to build the card and its
			// BookMetadata.json itself.
			Directory.CreateDirectory(Path.Combine(run.Library, key));
			// Values are pasted into the JSON unescaped, so titles and authors passed here must
			// not contain quotes or backslashes.
			File.WriteAllText(Path.Combine(run.Library, key, "BookManifest.json"),
				"{\"packageFormat\":\"text/plain\",\"title\":\"" + title + "\",\"timeLoaded\":\"" + timeLoaded + "\",\"language\":\"en\","
				+ "\"authors\":[{\"role\":\"author\",\"name\":\"" + author + "\"}],\"sections\":[\"Section0.xhtml\"]}");
		}

		/// <summary>
		/// bookdoe's time loaded is one day later than bookroe's, so in newest-first date order
		/// bookdoe comes before bookroe. With the book the host adds on start, the library then
		/// holds three cards.
		/// </summary>
		static HostRun TwoBooks()
		{
			var run = new HostRun();
			Book(run, "bookroe", "Roe Book", "Roe, Kim", "2026/01/02:03:04:05");
			Book(run, "bookdoe", "Doe Book", "Doe, Jo", "2026/01/03:03:04:05");
			return run;
		}

		/// <summary>
		/// The segments are joined under the library folder; File.ReadAllText throws if the file is
		/// absent, which fails the test.
		/// </summary>
		static string Text(HostRun run, params string[] path) => File.ReadAllText(Path.Combine(new[] { run.Library }.Concat(path).ToArray()));

		/// <summary>
		/// Returns the recently opened keys in the saved order; the RecentlyOpened test shows the
		/// last opened book at index 0.
		/// </summary>
		static List<string> Mru(HostRun run) => JsonDocument.Parse(Text(run, "LibraryMetadata.json")).RootElement.GetProperty("mruList").EnumerateArray().Select(e => e.GetString()).ToList();

		[Fact]
		public void Start_OnAnEmptyDataFolder_AndAgainOnTheLibraryItLeft()
		{
			var run = new HostRun();
			// Results[0] is printed before the answer to the first command, so it is the host's
			// start-up result: null on an empty folder.
			run.Run("$tree.GetDataItemsCount");
			Assert.Equal("null", run.Results[0]);
			Assert.Equal("1", run.Answers[0]);
			// Single throws unless exactly one book folder exists, the one the host added on this
			// fresh start.
			string key = Path.GetFileName(Directory.GetDirectories(run.Library).Single());
			Assert.Contains("EnsureTreeItemElementOperation Op=9 TreeItem=book(" + key, run.Output);
			Assert.Contains(key, Text(run, "LibraryMetadata.json"));
			// The default folder rule sorts on property "d", the one the Browse test reads as date
			// added.
			Assert.Contains("\"property\":\"d\"", Text(run, "LibraryFolderTree.json"));

			// The same HostRun is reused, so this start loads the library the first run left; its
			// start-up result now names the metadata file.
			run.Run("$tree.GetDataItemsCount");
			Assert.EndsWith("LibraryMetadata.json)", run.Results[0]);
			Assert.Equal("1", run.Answers[0]);
			Assert.Contains("EnsureTreeItemElementOperation Op=9 TreeItem=book(" + key, run.Output);
		}

		[Fact]
		public void Rescan_MakesACardOfAHandMadeBookFolder_AndRenamesABrokenOne()
		{
			var run = new HostRun();
			// Runs the host under a non-UTC time zone through the TZ variable.
			run.Environment["TZ"] = "Asia/Tokyo";
			Book(run, "handmade", "Hand Made", "Roe, Kim", "2026/01/02:03:04:05");
			Directory.CreateDirectory(Path.Combine(run.Library, "broken"));
			// A manifest that is not JSON: the scan renames the folder with a ".err" suffix and
			// makes no card for it, so the count stays at 2 (the hand-made book and the starting
			// book).
			File.WriteAllText(Path.Combine(run.Library, "broken", "BookManifest.json"), "not json {{");
			run.Run("$tree.UpdateCachedDataItemsAsync true", "$c = $tree.GetDataItemFromKey \"handmade\"", "$tree.GetStringPropertyValue $c \"T\"", "$tree.GetDataItemsCount");
			Assert.Equal(new[] { "true", "card(handmade)", "\"Hand Made\"", "2" }, run.Answers);
			Assert.True(Directory.Exists(Path.Combine(run.Library, "broken.err")));
			Assert.False(Directory.Exists(Path.Combine(run.Library, "broken")));
			Assert.Contains("\"T\":\"Hand Made\"", Text(run, "handmade", "BookMetadata.json"));
		}

		[Fact]
		public void AddBook_FromALocalFile_MakesAnMd5Folder_AndTheSameFileAgainAddsNothing()
		{
			var run = new HostRun();
			byte[] fb2 = Encoding.UTF8.GetBytes(Fb2);
			run.Write("a.fb2", fb2);
			run.Write("b.txt", Encoding.UTF8.GetBytes("Beta Story\n\nSome plain text.\n"));
			string key = Convert.ToHexString(MD5.HashData(fb2)).ToLowerInvariant();
			// a.fb2 and b.txt are written into Data, which HostRun also sets as the host's working
			// directory. Adding a.fb2 a second time returns the same MD5 key and the count stays
			// at 3.
			run.Run("CardTree2.DownloadBookAsync null file:a.fb2 null $tree $lib $cache", "CardTree2.DownloadBookAsync null file:b.txt null $tree $lib $cache",
				"$tree.GetDataItemsCount", "CardTree2.DownloadBookAsync null file:a.fb2 null $tree $lib $cache", "$tree.GetDataItemsCount",
				"$c = $tree.GetDataItemFromKey \"" + key + "\"", "$tree.GetStringPropertyValue $c \"T\"");
			List<string> answers = run.Answers;
			Assert.Equal("\"" + key + "\"", answers[0]);
			Assert.Matches("^\"[0-9a-f]{32}\"$", answers[1]);
			// Answers 2 to 6: count 3 after two adds, the same key for the repeated file, still 3,
			// then the card and its title taken from the FB2.
			Assert.Equal(new[] { "3", "\"" + key + "\"", "3", "card(" + key + ")", "\"Alpha Tale\"" }, answers.Skip(2));
			Assert.Contains("\"T\":\"Alpha Tale\"", Text(run, key, "BookMetadata.json"));
			Assert.Contains(key, Text(run, "LibraryMetadata.json"));
		}

		[Fact]
		public void Browse_FoldersGotoFolder_AndReadersFollowTheCurrentSort()
		{
			var run = TwoBooks();
			run.Run("$r = $tree.RootFolder", "$a = $tree.CreateFolderReader $r true true", "$a.AdvanceFolderReader", "$a.AdvanceFolderReader", "$a.AdvanceFolderReader",
				"$tree.SetCurrentProperty 0 \"A\"", "$b = $tree.CreateFolderReader $r false true", "$b.AdvanceFolderReader", "$b.AdvanceFolderReader", "$b.AdvanceFolderReader", "$b.AdvanceFolderReader",
				"$tree.SetCurrentSort 0 \"Descending\"", "$c = $tree.CreateFolderReader $r false true", "$c.AdvanceFolderReader", "$c.AdvanceFolderReader", "$c.AdvanceFolderReader",
				"$f = $r.GetMember 1", "$tree.GotoFolder $f", "$tree.CurrentFolder", "$tree.ParentFolder", "$tree.CanUndo false",
				"$d = $tree.CreateFolderReader $f true true", "$d.AdvanceFolderReader", "$d.AdvanceFolderReader", "$tree.DoUndo false", "$tree.CurrentFolder");
			List<string> answers = run.Answers;
			// By date added, newest first: the beginners' book of this start, then the hand-made books.
			Assert.StartsWith("book(", answers[2]);
			// Answer 3 is the next reader step; bookdoe precedes bookroe because its time loaded
			// is later.
			Assert.StartsWith("book(bookdoe ", answers[3]);
			Assert.StartsWith("book(bookroe ", answers[4]);
			// Answers 7 to 9 are the author folders; Substring(7, …) drops the 7-character
			// "folder(" prefix and cuts at " #", leaving the quoted folder value. Answer 10 is
			// null because a fourth advance runs past the three folders.
			Assert.Equal(new[] { "\"Doe, Jo\"", "\"Roe, Kim\"", "\"Scriptorium\"" }, answers.Skip(7).Take(3).Select(a => a.Substring(7, a.IndexOf(" #") - 7)));
			Assert.Equal("null", answers[10]);
			// After the sort is set to descending, a new reader returns the same three folders in
			// reverse order.
			Assert.Equal(new[] { "\"Scriptorium\"", "\"Roe, Kim\"", "\"Doe, Jo\"" }, answers.Skip(13).Take(3).Select(a => a.Substring(7, a.IndexOf(" #") - 7)));
			// $f is member 1 in descending order, the "Roe, Kim" folder, which becomes current.
			Assert.StartsWith("folder(\"Roe, Kim\"", answers[18]);
			Assert.StartsWith("folder(root", answers[19]);
			// Going to a folder is recorded as an undoable action with this name.
			Assert.Equal("\"lib_actionGoto\"", answers[20]);
			// The reader over the "Roe, Kim" folder yields its one book, then null.
			Assert.StartsWith("book(bookroe ", answers[22]);
			Assert.Equal("null", answers[23]);
			// Undoing the goto makes the root current again.
			Assert.StartsWith("folder(root", answers[25]);
			Assert.Contains("tree afterFolderChange", run.Output);
		}

		[Fact]
		public void Grouping_ByAuthor_SurvivesARestart()
		{
			var run = TwoBooks();
			// The first run picks author folders and enters one; the second run starts a new host
			// on the same data to see what was saved.
			run.Run("$tree.SetCurrentProperty 0 \"A\"", "$r = $tree.RootFolder", "$f = $r.GetMember 1", "$tree.GotoFolder $f");
			run.Run("$tree.Depth", "$f = $tree.CurrentFolder", "$w = $tree.CanChangeFoldersValue [$f]", "$w.get_Grouping", "$w.get_Combine",
				"$r = $tree.RootFolder", "$tree.GotoFolder $r", "$tree.SetCurrentGrouping 0 \"groupAll\" 1", "$r.GetMember 0", "$r.GetMember 1", "$tree.CanUndo false");
			List<string> answers = run.Answers;
			// Depth 2 and the current "Roe, Kim" folder show that the navigation outlived the
			// restart.
			Assert.Equal("2", answers[0]);
			Assert.StartsWith("folder(\"Roe, Kim\"", answers[1]);
			// Answers 3 and 4 are the grouping and combine read through the wrapper returned by
			// CanChangeFoldersValue.
			Assert.Equal(new[] { "\"groupAll\"", "4" }, answers.Skip(3).Take(2));
			// With combine 1, the authors fall into one folder per first letter: D, then R.
			Assert.StartsWith("folder(\"D\"", answers[8]);
			Assert.StartsWith("folder(\"R\"", answers[9]);
			Assert.Equal("\"lib_actionGrouping\"", answers[10]);
			// The saved rule carries the property, sort, grouping and combine set in the two runs.
			Assert.Contains("\"property\":\"A\",\"sort\":\"ascending\",\"grouping\":\"groupAll\",\"combine\":1", Text(run, "LibraryFolderTree.json"));
		}

		[Fact]
		public void Edit_Categories_AndFolderRename_AreEachUndoneAndRedone()
		{
			var run = TwoBooks();
			// The UpdateBookProperties arguments come in value-and-flag pairs; only the title and
			// the author list are flagged true here.
			run.Run("$c = $tree.GetDataItemFromKey \"bookroe\"", "$d = $tree.GetDataItemFromKey \"bookdoe\"",
				"$tree.UpdateBookProperties $c \"New Title\" true null false 0 false null false [\"Poe, Ed\"] true null false null false",
				"$tree.GetStringPropertyValue $c \"T\"", "$tree.CanUndo false", "$tree.DoUndo false", "$tree.GetStringPropertyValue $c \"T\"", "$tree.GetStringArrayPropertyValue $c \"A\"",
				"$tree.CanUndo true", "$tree.DoUndo true", "$tree.GetStringPropertyValue $c \"T\"",
				"$tree.SetCategories [\"bookroe\", \"bookdoe\"] [\"SF\"]", "$tree.GetStringArrayPropertyValue $d \"C\"", "$tree.CanUndo false", "$tree.DoUndo false",
				"$tree.GetStringArrayPropertyValue $c \"C\"", "$tree.GetStringArrayPropertyValue $d \"C\"", "$tree.DoUndo true",
				"$tree.SetCurrentProperty 0 \"C\"", "$r = $tree.RootFolder", "$f = $r.GetMember 0", "$tree.ChangeStringFoldersValue [$f] \"Novels\"", "$tree.CanUndo false",
				"$tree.GetStringArrayPropertyValue $d \"C\"", "$r.GetMember 0", "$tree.DoUndo false", "$tree.GetStringArrayPropertyValue $d \"C\"", "$tree.DoUndo true", "$tree.GetStringArrayPropertyValue $c \"C\"",
				// A folder renamed onto a value the cards already hold: the undo gives back both values.
				"$tree.SetCategories [\"bookroe\", \"bookdoe\"] [\"Poetry\", \"Travel\"]", "$f = $r.GetMember 0", "$tree.ChangeStringFoldersValue [$f] \"Travel\"",
				"$tree.GetStringArrayPropertyValue $c \"C\"", "$tree.DoUndo false", "$tree.GetStringArrayPropertyValue $c \"C\"");
			List<string> answers = run.Answers;
			// Answers 3 to 10: the edit, its undo restoring title and authors, then the redo
			// (CanUndo true, DoUndo true) bringing "New Title" back.
			Assert.Equal(new[] { "\"New Title\"", "\"lib_actionEditing\"", "null", "\"Roe Book\"", "[\"Roe, Kim\"]", "\"lib_actionEditing\"", "null", "\"New Title\"" }, answers.Skip(3).Take(8));
			// Answers 11 to 16: SetCategories returns true, and a single undo clears the category
			// from both books together.
			Assert.Equal(new[] { "true", "[\"SF\"]", "\"lib_actionEditing\"", "null", "null", "null" }, answers.Skip(11).Take(6));
			// Renaming the category folder is undone as a move. Member 0 held "SF", so bookdoe's
			// category becomes "Novels".
			Assert.Equal(new[] { "\"lib_actionMove\"", "[\"Novels\"]" }, answers.Skip(22).Take(2));
			Assert.StartsWith("folder(\"Novels\"", answers[24]);
			// The undo gives back "SF"; the redo brings "Novels" back for bookroe as well.
			Assert.Equal(new[] { "[\"SF\"]", "null", "[\"Novels\"]" }, answers.Skip(26).Take(3));
			// Member 0 is "Poetry" here; renaming it onto "Travel" leaves one value, and the undo
			// gives back both, with "Travel" first.
			Assert.Equal(new[] { "[\"Travel\"]", "[\"Travel\", \"Poetry\"]" }, new[] { answers[32], answers[34] });
			Assert.Contains("tree afterUndoRedo Type=\"afterUndoRedo\"", run.Output);
		}

		[Fact]
		public void RecentlyOpened_OrdersByOpening_ClosesAnEntry_AndIsSaved()
		{
			var run = TwoBooks();
			// Opens bookdoe and then bookroe from the recent list, then closes bookdoe's entry.
			run.Run("MruList2.PointerClick $tree \"mru-bookdoe\" 0", "MruList2.PointerClick $tree \"mru-bookroe\" 0", "MruList2.PointerClick $tree \"mru-close-bookdoe\" 0");
			Assert.Contains("event navigate Location=\"/views/readingview/readingview.html\" State=\"{ \\\"bookKey\\\": \\\"bookroe\\\" }\"", run.Output);
			List<string> mru = Mru(run);
			// Two entries remain, bookroe first; the closed entry is gone.
			Assert.Equal(2, mru.Count);
			Assert.Equal("bookroe", mru[0]);
			Assert.DoesNotContain("bookdoe", mru);
		}

		[Fact]
		public void DeleteBooks_RemovesFolderCardAndRecentEntry()
		{
			var run = TwoBooks();
			// WaitPendingSyncRequestsAsync lets the requested delete finish before the script goes
			// on.
			run.Run("MruList2.PointerClick $tree \"mru-bookroe\" 0", "$tree.RequestDeleteBooks [\"bookroe\"]", "$tree.WaitPendingSyncRequestsAsync [\"bookroe\"]",
				"$tree.GetDataItemFromKey \"bookroe\"", "$tree.GetDataItemsCount");
			// Answers 3 and 4: the card is gone, and the count drops to 2.
			Assert.Equal(new[] { "null", "2" }, run.Answers.Skip(3));
			Assert.False(Directory.Exists(Path.Combine(run.Library, "bookroe")));
			Assert.DoesNotContain("bookroe", Text(run, "LibraryMetadata.json"));
		}

		[Fact]
		public void SaveState_WritesWhatTheDelayedSavesWould()
		{
			var run = TwoBooks();
			// SaveStateAsync writes the book metadata, the library metadata and the folder tree in
			// one call.
			run.Run("$c = $tree.GetDataItemFromKey \"bookroe\"", "$tree.UpdateBookProperties $c \"Saved Title\" true null false 0 false null false null false null false null false",
				"$tree.SetCurrentProperty 0 \"A\"", "$tree.SaveStateAsync \"suspend\"");
			// Answer 3 is the result of SaveStateAsync.
			Assert.Equal("true", run.Answers[3]);
			Assert.Contains("\"T\":\"Saved Title\"", Text(run, "bookroe", "BookMetadata.json"));
			Assert.Contains("\"T\":\"Saved Title\"", Text(run, "LibraryMetadata.json"));
			Assert.Contains("\"property\":\"A\"", Text(run, "LibraryFolderTree.json"));
		}

		[Fact]
		public void Mistakes_AnUnknownPropertyCode_ChangesNothing()
		{
			var run = TwoBooks();
			// An unknown property code throws KeyNotFoundException, which the host prints as a "!
			// " line before going on with the script.
			run.Run("$c = $tree.GetDataItemFromKey \"bookroe\"", "$tree.GetStringPropertyValue $c \"Q\"", "$tree.SetCurrentProperty 0 \"Q\"", "$tree.Depth");
			List<string> answers = run.Answers;
			Assert.StartsWith("! KeyNotFoundException", answers[1]);
			Assert.StartsWith("! KeyNotFoundException", answers[2]);
			// The failed SetCurrentProperty left the tree at depth 1.
			Assert.Equal("1", answers[3]);
		}

		[Fact]
		public void Load_RebuildsTheTreeFromTheCards_WhenTheTreeFileIsBroken_AndDropsUnknownKeys()
		{
			var run = TwoBooks();
			// Before the first start: a card for bookroe, library metadata whose recent list holds
			// an unknown key "gone", and a folder rule on the unknown property "nope".
			File.WriteAllText(Path.Combine(run.Library, "bookroe", "BookMetadata.json"), "{\"d\":1767351845000,\"T\":\"Roe Book\"}");
			File.WriteAllText(Path.Combine(run.Library, "LibraryMetadata.json"), "{\"dataItems\":{\"bookroe\":{\"d\":1767351845000,\"T\":\"Roe Book\"}},\"mruList\":[\"gone\",\"bookroe\"],\"activeDataItemKey\":\"bookroe\"}");
			File.WriteAllText(Path.Combine(run.Library, "LibraryFolderTree.json"), "{\"f_rules\":[{\"property\":\"nope\",\"sort\":\"ascending\"}]}");
			run.Run("$tree.Depth", "$tree.GetActiveDataItemKey", "$tree.GetDataItemsCount");
			// The tree falls back to depth 1 and the active key is kept.
			Assert.Equal(new[] { "1", "\"bookroe\"", "3" }, run.Answers);
			Assert.DoesNotContain("gone", Mru(run));
			Assert.Contains("bookroe", Mru(run));
		}

		[Fact]
		public void Rescan_DropsTheCardOfAFolderDeletedByHand()
		{
			var run = TwoBooks();
			// The first run puts bookdoe in the recent list; its folder is then deleted between
			// runs.
			run.Run("MruList2.PointerClick $tree \"mru-bookdoe\" 0");
			Directory.Delete(Path.Combine(run.Library, "bookdoe"), true);
			run.Run("$tree.GetDataItemFromKey \"bookdoe\"", "$tree.GetDataItemsCount");
			// The scan at the next start drops both the card and its recent entry.
			Assert.Equal(new[] { "null", "2" }, run.Answers);
			Assert.DoesNotContain("bookdoe", Mru(run));
		}

		[Fact]
		public void Query_NestedLevelsOfOneProperty_TakeOnlyFinerCombines_AndTheLastRuleStaysUngrouped()
		{
			// Built in-process, with no host.
			Query query = Query.GetDefaultQuery();
			Assert.True(query.SetProperty(0, AuthorsProperty.Definition));
			// Choosing authors for rule 0 sets its grouping to GroupAll.
			Assert.Equal(GroupingKindEnum.GroupAll, query.GetRule(0).Grouping);
			Assert.True(query.SetGrouping(0, false, GroupingKindEnum.Disabled, true, CombineKind.Level1, out _, out _, out _, out _));
			Assert.True(query.SetProperty(1, AuthorsProperty.Definition));
			// Setting rule 1 to the same property gives it a finer combine (Unique) than rule 0's
			// Level1 and adds a third rule with None, so the count becomes 3.
			Assert.Equal(new[] { CombineKind.Level1, CombineKind.Unique, CombineKind.None }, Enumerable.Range(0, query.Count).Select(i => query.GetRule(i).Combine));
			// Level1 is refused for rule 1 because it is not finer than rule 0's Level1.
			Assert.False(query.SetGrouping(1, false, GroupingKindEnum.Disabled, true, CombineKind.Level1, out _, out _, out _, out _));
			// Grouping is refused for the last rule, which stays ungrouped.
			Assert.False(query.SetGrouping(2, true, GroupingKindEnum.GroupAll, false, CombineKind.None, out _, out _, out _, out _));
		}

		[Fact]
		public void UndoActions_NameWhatTheyUndo_AndIntegerLevelsFormatAsNumbers()
		{
			Assert.Equal("lib_actionMove", ActionExplanation.StringFromAction(ActionKind.Moving));
			Assert.Equal("lib_actionCopy", ActionExplanation.StringFromAction(ActionKind.Copying));
			Assert.Equal("lib_actionRemove", ActionExplanation.StringFromAction(ActionKind.Deleting));
			// ActionKind.None maps to an empty string.
			Assert.Equal("", ActionExplanation.StringFromAction(ActionKind.None));
			// Worked example for 1250: Level1 keeps the thousands (1000), Level2 the hundreds
			// (1200), Level3 everything down to the tens (1250), and Unique the whole value
			// (1250).
			Assert.Equal(new[] { "1000", "1200", "1250", "1250" }, new[] { CombineKind.Level1, CombineKind.Level2, CombineKind.Level3, CombineKind.Unique }
				.Select(combine => SeriesNumberProperty.Definition.FormatPropertyValue(new SValue(1250), combine, false)));
		}
	}
}
