/*
 * Runs the library's folder view, folder path and app bar through HostRun, which executes a script
 * of text commands and returns what the host printed. In that output each command is echoed as ">
 * command", a returned value appears on a line starting with "= ", and folder-view batches list
 * one operation per line indented two spaces. The helpers build pointer commands, write
 * FictionBook files and queue their import, and cut the output down to the part a given command
 * produced. Most tests chain those helpers into one script and then assert on events, operations
 * and results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Scriptorium.CloudServer;
using Xunit;

namespace Scriptorium.Tests
{
	// The folder view, its selection, folder path and app bar, run through the host on a small library: two books by
	// Adams and one by Brown, next to the beginners' book.
	public class ViewTests
	{
		/// <summary>
		/// These numbers trail every pointer command after its x and y. The 1200 by 800 in them is
		/// the same size the view is built with in FirstUpdate_WithoutAResize.
		/// </summary>
		const string Sizes = " 0 0 1200 800 0 0 0 0 1200 800 0 0";

		/// <summary>
		/// Builds a command such as $view.PointerDown 1 true "treeitem" $b0 100 100 followed by
		/// Sizes. Kind is Down, Move or Up, className is the class of the element under the
		/// pointer, and member is the script variable bound to that element.
		/// </summary>
		static string Pointer(string kind, string className, string member, int x, int y) =>
			"$view.Pointer" + kind + " 1 true \"" + className + "\" " + member + " " + x + " " + y + Sizes;

		/// <summary>
		/// Down and up at the same point with no move in between, so the view sees a tap, not a
		/// cross-slide or a drag.
		/// </summary>
		static string[] Tap(string className, string member, int x, int y) =>
			new[] { Pointer("Down", className, member, x, y), Pointer("Up", className, member, x, y) };

		// Press, a small sideways move that selects, then (if given) a move to the drop point and the release there.
		static string[] Drag(string member, string dropClass, string dropMember, int x, int y) => new[]
		{
			Pointer("Down", "treeitem", member, 100, 100), Pointer("Move", "treeitem", member, 100, 140),
			Pointer("Move", dropClass, dropMember, x, y), Pointer("Up", dropClass, dropMember, x, y)
		};

		/// <summary>
		/// A minimal FictionBook document with one author last name, a title, a language and an id.
		/// The title is pasted into the XML unescaped, which is why a test passes it already
		/// escaped with &amp;amp; and &amp;lt;.
		/// </summary>
		static string Book(string id, string author, string title) =>
			"<?xml version=\"1.0\" encoding=\"utf-8\"?><FictionBook xmlns=\"http://www.gribuser.ru/xml/fictionbook/2.0\"><description>" +
			"<title-info><genre>prose</genre><author><first-name>A</first-name><last-name>" + author + "</last-name></author>" +
			"<book-title>" + title + "</book-title><lang>en</lang></title-info><document-info><id>" + id + "</id></document-info>" +
			"</description><body><section><p>" + title + "</p></section></body></FictionBook>";

		// Writes the books and returns the commands that import them, after the one that lets updates follow each other.
		static List<string> Library(HostRun run, params string[] authorsAndTitles)
		{
			// Three author/title pairs by default. Together with the beginners' book they give the
			// four items the grid tests count.
			if (authorsAndTitles.Length == 0) authorsAndTitles = new[] { "Adams", "Apple", "Adams", "Birch", "Brown", "Cedar" };
			var commands = new List<string> { "FolderView2.ClearMinIntervalBetweenUpdates" };
			// Steps over the pairs, so i is 0, 2, 4 and the files are b0.fb2, b2.fb2 and b4.fb2.
			// An odd-length argument would read past its end.
			for (int i = 0; i < authorsAndTitles.Length; i += 2)
			{
				// The book is written into the run's data first, so the queued import command
				// finds it by file name when the script runs.
				run.Write("b" + i + ".fb2", Encoding.UTF8.GetBytes(Book("b" + i, authorsAndTitles[i], authorsAndTitles[i + 1])));
				commands.Add("CardTree2.DownloadBookAsync null file:b" + i + ".fb2 null $tree $lib $cache");
			}
			return commands;
		}

		/// <summary>
		/// Groups the root by property "A", which the path shows as "By author", at level 0. It
		/// then binds the root and its first two subfolders. $adams and $brown depend on the
		/// folders being ordered Adams, then Brown.
		/// </summary>
		static readonly string[] ByAuthor =
		{
			"$fp = $view.FolderPath", "$fp.OnSelectProperty \"A\" 0", "$root = $tree.CurrentFolder",
			"$adams = $root.GetMember 0", "$brown = $root.GetMember 1"
		};

		/// <summary>
		/// Runs the given commands as one script and returns the host's whole output.
		/// </summary>
		static string Run(HostRun run, IEnumerable<string> commands) => run.Run(commands.ToArray());

		// What the host printed from the command (its n-th occurrence) up to the next command.
		static string After(string output, string command, int occurrence = 0)
		{
			int start = -1;
			// Each search starts one past the previous match, so occurrence 1 finds the second
			// echo of the same command.
			for (int i = 0; i <= occurrence; i++) start = output.IndexOf("> " + command + "\n", start + 1, StringComparison.Ordinal);
			Assert.True(start >= 0, "no command " + command);
			// The search starts after the echo's own "> ", so it finds the next command's echo.
			// For the last command the slice runs to the end of the output.
			int end = output.IndexOf("\n> ", start + 2, StringComparison.Ordinal);
			return end < 0 ? output.Substring(start) : output.Substring(start, end - start);
		}

		/// <summary>
		/// The text after the first "= " line in the command's slice. This is empty if the command
		/// printed no result.
		/// </summary>
		static string Result(string output, string command, int occurrence = 0) =>
			Regex.Match(After(output, command, occurrence), "\n= (.*)").Groups[1].Value;

		/// <summary>
		/// A book prints as book(KEY #ID). Key takes the word characters before " #", which is the
		/// key used in selection lists and navigation state.
		/// </summary>
		static string Key(string output, string command) => Regex.Match(Result(output, command), @"book\((\w+) #").Groups[1].Value;

		/// <summary>
		/// The digits between "#" and ")". The view uses this number as the element id in its
		/// addClass and shift events.
		/// </summary>
		static string Id(string output, string command) => Regex.Match(Result(output, command), @"#(\d+)\)").Groups[1].Value;

		// The lines of the folder-view batches printed in the text, operations only.
		static List<string> Operations(string text) =>
			text.Split('\n').Where(line => line.StartsWith("  ") && !line.StartsWith("    ")).Select(line => line.Trim()).ToList();

		/// <summary>
		/// Only operation lines indented exactly two spaces are kept; their deeper-indented detail
		/// lines are dropped.
		/// </summary>
		[Fact]
		public void Grid_TheFirstBatch_PlacesEveryBookOnceAtDistinctPlaces()
		{
			var run = new HostRun();
			Run(run, Library(run));
			// A second Run starts the host again over the imported library. Everything printed
			// before its first command echo is the start-up output, cut after the "event
			// updateFolderView " marker.
			string output = run.Run("$tree.GetDataItemsCount");
			string start = output.Substring(0, output.IndexOf("\n> ", StringComparison.Ordinal)).Split("event updateFolderView ")[1];
			List<string> items = Operations(start).Where(op => op.StartsWith("EnsureTreeItemElementOperation")).ToList();
			Assert.Equal(4, items.Count);
			// Four insert operations with four different book keys, so no book is placed twice.
			Assert.Equal(4, items.Select(op => Regex.Match(op, @"book\((\w+)").Value).Distinct().Count());
			MatchCollection places = Regex.Matches(start, @"left:(\d+)px; top:(\d+)px;");
			// Distinct left/top pairs, so no two books share a place on the canvas.
			Assert.Equal(4, places.Cast<Match>().Select(place => place.Value).Distinct().Count());
			Assert.True(int.Parse(Regex.Match(start, @"CanvasLength=(\d+)").Groups[1].Value) > 0);
		}

		[Fact]
		public void Grid_GroupedByAuthor_MakesOneSubfolderPerAuthorWithItsBooks()
		{
			var run = new HostRun();
			// The batch printed while the grouping by author is applied.
			string batch = After(Run(run, Library(run).Concat(ByAuthor)), "$fp.OnSelectProperty \"A\" 0");
			List<string> operations = Operations(batch);
			var books = new Dictionary<string, int>();
			string folder = null;
			foreach (string op in operations)
			{
				// An open operation starts a count for its folder, each inserted item inside it
				// adds one, and a close ends the folder.
				if (op.StartsWith("OpenSubFolderOperation")) books[folder = Regex.Match(op, "folder\\(\"(\\w+)\"").Groups[1].Value] = 0;
				else if (op.StartsWith("EnsureTreeItemElementOperation")) books[folder]++;
				else if (op.StartsWith("CloseSubFolderOperation")) folder = null;
			}
			// The beginners' book gets its own "Scriptorium" author folder, next to Adams with two
			// books and Brown with one.
			Assert.Equal(new Dictionary<string, int> { { "Adams", 2 }, { "Brown", 1 }, { "Scriptorium", 1 } }, books);
			Assert.Contains("ClassName=\"path-current-property-name\" Text=\"By author\"", batch);
		}

		[Fact]
		public void Tree_StartsAndEndsTheBatch_AndAFolderOpensAndCloses()
		{
			var run = new HostRun();
			// Tapping the Adams opener twice gives two identical Up commands. The first opens the
			// folder and the second closes it, so After's occurrence 0 and 1 pick the two batches.
			var script = Library(run, "Adams", "Apple &amp; &lt;Pie&gt;", "Adams", "Birch", "Brown", "Cedar").Concat(ByAuthor).Concat(new[] { "$view.LayoutType = \"TreeView\"" })
				.Concat(Tap("treefolder-opener", "$adams", 10, 10)).Concat(Tap("treefolder-opener", "$adams", 10, 10))
				.Concat(new[] { "$m = $adams.GetMember 0", "$view.GetHtmlForTreeItem $m false", "$m = $adams.GetMember 1", "$view.GetHtmlForTreeItem $m false" });
			string output = Run(run, script);
			List<string> first = Operations(After(output, "$view.LayoutType = \"TreeView\""));
			// After switching to the tree layout, the batch is framed by the start and end
			// operations. All folders start closed, so it holds no item operations.
			Assert.StartsWith("StartTreeViewOperation Op=101", first[0]);
			Assert.StartsWith("EndTreeViewOperation Op=105", first.Last());
			Assert.DoesNotContain(first, op => op.StartsWith("EnsureTreeItemOperation"));
			string opened = After(output, Pointer("Up", "treefolder-opener", "$adams", 10, 10));
			List<string> openedOps = Operations(opened);
			int open = openedOps.FindIndex(op => op.StartsWith("OpenTreeFolderOperation") && op.Contains("\"Adams\""));
			// Opening Adams lists both of its books right after the open operation and before the
			// close.
			Assert.StartsWith("EnsureTreeItemOperation Op=104", openedOps[open + 1]);
			Assert.StartsWith("EnsureTreeItemOperation Op=104", openedOps[open + 2]);
			Assert.StartsWith("CloseTreeFolderOperation Op=103", openedOps[open + 3]);
			Assert.Matches("class=\"treefolder folderopened\"><DIV class=\"treefolder-header\">.*Adams", opened);
			string closed = After(output, Pointer("Up", "treefolder-opener", "$adams", 10, 10), 1);
			Assert.DoesNotContain(Operations(closed), op => op.StartsWith("EnsureTreeItemOperation"));
			// run.Results holds values as printed, with inner quotes escaped. The title keeps its
			// entities escaped inside the item HTML.
			Assert.Contains(run.Results, line => line.Contains("<DIV class=\\\"treeitem-title\\\">Apple &amp; &lt;Pie&gt;</DIV>"));
		}

		/// <summary>
		/// Loads an unknown and then a shipped bookshelf definition, switches to the shelf layout
		/// and reads the style of each of the four items.
		/// </summary>
		[Fact]
		public void Bookshelf_ShippedDefinitionPlacesBooksInItsSlots_AndAnUnknownCodeAnswersFalse()
		{
			var run = new HostRun();
			var script = Library(run).Concat(new[]
			{
				"FolderView2.LoadBookshelfDefinitionAsync \"nosuch\"", "FolderView2.LoadBookshelfDefinitionAsync \"plain\"",
				"$view.LayoutType = \"BookshelfView\"", "$view.LayoutType", "$root = $tree.CurrentFolder"
			}).Concat(Enumerable.Range(0, 4).SelectMany(i => new[] { "$b = $root.GetMember " + i, "$view.GetStyleForTreeItem $b" }));
			string output = Run(run, script);
			Assert.Equal("false", Result(output, "FolderView2.LoadBookshelfDefinitionAsync \"nosuch\""));
			Assert.Equal("true", Result(output, "FolderView2.LoadBookshelfDefinitionAsync \"plain\""));
			Assert.Equal("\"BookshelfView\"", Result(output, "$view.LayoutType"));
			// Takes the canvas image path from the shelf properties operation; that file must
			// exist under LocalState in the run's data.
			string image = Regex.Match(After(output, "$view.LayoutType = \"BookshelfView\""), @"SetBookshelfPropertiesOperation Op=10 TreeFolder=null CanvasImage=""url\('ms-appdata:///local/([^']+)'\)""").Groups[1].Value;
			Assert.True(File.Exists(Path.Combine(run.Data, "LocalState", image)), image);
			// Three rows of the plain shelf, 600 high, on 800 pixels: slots 180 high from 10, 210 and 410.
			for (int i = 0; i < 4; i++)
			{
				// Occurrence i picks the style of the i-th member. Scaling the 600-high shelf to
				// 800 pixels multiplies by 4/3: 180 becomes 240, 10 becomes 13, 210 becomes 280
				// and 410 becomes 546.
				Match style = Regex.Match(Result(output, "$view.GetStyleForTreeItem $b", i), @"height:(\d+)px; left:(\d+)px; top:(\d+)px;");
				Assert.Equal("240", style.Groups[1].Value);
				Assert.Contains(style.Groups[3].Value, new[] { "13", "280", "546" });
			}
		}

		[Fact]
		public void Tap_OpensAFolderAndABook_AndOnEmptySpaceDoesNothing()
		{
			// Taps the Brown folder, then a book in it, then empty space.
			var run = new HostRun();
			// An empty class name and a null member at 5,5 make a pointer event that hits no
			// element.
			string emptyUp = "$view.PointerUp 1 true \"\" null 5 5" + Sizes;
			var script = Library(run).Concat(ByAuthor).Concat(Tap("treefolder", "$brown", 300, 100))
				.Concat(new[] { "$tree.CurrentFolder", "$b = $brown.GetMember 0" }).Concat(Tap("treeitem", "$b", 100, 100))
				.Concat(new[] { "$view.PointerDown 1 true \"\" null 5 5" + Sizes, emptyUp });
			string output = Run(run, script);
			// A tap on a folder makes it the current folder.
			Assert.Contains("tree afterFolderChange", After(output, Pointer("Up", "treefolder", "$brown", 300, 100)));
			Assert.StartsWith("folder(\"Brown\"", Result(output, "$tree.CurrentFolder"));
			// A tap on a book navigates to the reading view, with the book's key in the JSON
			// state.
			Assert.Contains("event navigate Location=\"/views/readingview/readingview.html\" State=\"{ \\\"bookKey\\\": \\\"" + Key(output, "$b = $brown.GetMember 0") + "\\\" }\"",
				After(output, Pointer("Up", "treeitem", "$b", 100, 100)));
			// Releasing over empty space raises no event at all.
			Assert.DoesNotContain("event ", After(output, emptyUp));
		}

		[Fact]
		public void Select_ByCrossSlide_TapAndHold_AndInSelectionMode()
		{
			// Covers three ways to select. A 40-pixel cross-slide selects b0. Pressing b1 and
			// waiting 1300 ms selects it during the wait, before the release. After the selection
			// is cleared, selection mode makes a plain tap on b2 select it.
			var run = new HostRun();
			var script = Library(run).Concat(new[] { "$root = $tree.CurrentFolder", "$b0 = $root.GetMember 0", "$b1 = $root.GetMember 1", "$b2 = $root.GetMember 2" })
				.Concat(new[] { Pointer("Down", "treeitem", "$b0", 100, 100), Pointer("Move", "treeitem", "$b0", 100, 140), Pointer("Up", "treeitem", "$b0", 100, 140) })
				.Concat(new[] { Pointer("Down", "treeitem", "$b1", 300, 100), "wait 1300", Pointer("Up", "treeitem", "$b1", 300, 100), "$view.GetSelectedDataItemKeys" })
				.Concat(new[] { "$view.ClearSelection", "$view.GetSelectedDataItemKeys", "$view.EnterSelectionModeCommand", "$view.IsSelectionPrompt" })
				.Concat(Tap("treeitem", "$b2", 500, 100)).Concat(new[] { "$view.GetSelectedDataItemKeys" });
			string output = Run(run, script);
			string id = Id(output, "$b0 = $root.GetMember 0");
			Assert.Contains("event shiftSelectedElement ElementId=" + id + " Horizontal=true CrossShift=36", output);
			Assert.Contains("event addClass ElementId=\"" + id + "\" ClassName=\"selected\"", After(output, Pointer("Up", "treeitem", "$b0", 100, 140)));
			Assert.Contains("event addClass ElementId=\"" + Id(output, "$b1 = $root.GetMember 1") + "\" ClassName=\"selected\"", After(output, "wait 1300"));
			Assert.Equal("[\"" + Key(output, "$b0 = $root.GetMember 0") + "\", \"" + Key(output, "$b1 = $root.GetMember 1") + "\"]", Result(output, "$view.GetSelectedDataItemKeys"));
			// The three key lists are picked by occurrence: both books, then empty after
			// ClearSelection, then only b2.
			Assert.Equal("[]", Result(output, "$view.GetSelectedDataItemKeys", 1));
			Assert.Equal("true", Result(output, "$view.IsSelectionPrompt"));
			Assert.Equal("[\"" + Key(output, "$b2 = $root.GetMember 2") + "\"]", Result(output, "$view.GetSelectedDataItemKeys", 2));
		}

		// Attached to the cloud (the replacement server): the cloud save of the moved card ends before the view's update.
		[Fact]
		public void Drag_OntoAnotherFolder_MovesTheBook_AndUndoSelectsItAgain()
		{
			// The server is disposed when the test ends.
			using var server = new CloudDriveServer();
			var run = new HostRun();
			// Both service URLs point to the local server, which keeps its files in a new
			// temporary folder.
			run.Environment["SCRIPTORIUM_GRAPH_URL"] = run.Environment["SCRIPTORIUM_ANALYTICS_URL"] = server.Start(Directory.CreateTempSubdirectory("scriptorium-cloud-").FullName);
			run.Environment["SCRIPTORIUM_NETWORK"] = "free";
			// Attaching, waiting two seconds, synchronizing and waiting for pending requests makes
			// the cloud copy current before the drag starts. $card keeps the moved book's data
			// item across the move and the undo.
			var script = Library(run).Concat(new[] { "$tree.AttachToLibraryAsync", "wait 2000", "$tree.SynchronizeNowAsync", "$tree.WaitPendingSyncRequestsAsync null" }).Concat(ByAuthor)
				.Concat(new[] { "$b = $adams.GetMember 0", "$card = $b.DataItem" }).Concat(Drag("$b", "treefolder", "$brown", 400, 140))
				.Concat(new[] { "menu onMove", "$tree.WaitPendingSyncRequestsAsync null", "$adams.GetMember 0", "$tree.GetStringArrayPropertyValue $card \"A\"", "$tree.CanUndo false", "$tree.DoUndo false", "$view.GetSelectedDataItemKeys", "$tree.GetStringArrayPropertyValue $card \"A\"" });
			string output = Run(run, script);
			Assert.Equal("true", Result(output, "$tree.SynchronizeNowAsync"));
			// After the move, the first member of Adams is a different book.
			Assert.NotEqual(Key(output, "$b = $adams.GetMember 0"), Key(output, "$adams.GetMember 0"));
			string menu = After(output, Pointer("Up", "treefolder", "$brown", 400, 140));
			// During the drag, the Brown folder is marked as the drop target.
			Assert.Contains("event addClass ElementId=\"" + Id(output, "$brown = $root.GetMember 1") + "\" ClassName=\"drop-target\"", output);
			Assert.Contains("MenuItemId=\"onMove\" Text=\"Change author: Adams ➜ Brown\"", menu);
			Assert.Contains("MenuItemId=\"onCopy\"", menu);
			Assert.Contains("event showMenu TargetObject=CardTreeSelection2 MenuId=\"afterMoveOrCopy\"", menu);
			// Choosing onMove changes the card's author to Brown. The undo restores Adams and
			// selects the book again.
			Assert.Equal("[\"Brown\"]", Result(output, "$tree.GetStringArrayPropertyValue $card \"A\""));
			Assert.Equal("\"lib_actionMove\"", Result(output, "$tree.CanUndo false"));
			Assert.Equal("[\"" + Key(output, "$b = $adams.GetMember 0") + "\"]", Result(output, "$view.GetSelectedDataItemKeys"));
			Assert.Equal("[\"Adams\"]", Result(output, "$tree.GetStringArrayPropertyValue $card \"A\"", 1));
		}

		[Fact]
		public void Drag_ToTheThrowAwayArea_OffersRemoveAndDelete_AndARemovalOfTwoBooksCanBeUndone()
		{
			// Each book is first selected by a cross-slide and then dragged to y 760, near the
			// bottom of the 800-pixel canvas, which shows the throw-away area. b0 is deleted
			// permanently and b1 is removed from its author, then the removal is undone.
			var run = new HostRun();
			var script = Library(run).Concat(ByAuthor).Concat(new[] { "$b0 = $adams.GetMember 0", "$b1 = $adams.GetMember 1" })
				.Concat(new[] { Pointer("Down", "treeitem", "$b0", 100, 100), Pointer("Move", "treeitem", "$b0", 100, 140), Pointer("Up", "treeitem", "$b0", 100, 140) })
				.Concat(Drag("$b0", "treeitem", "$b0", 100, 760)).Concat(new[] { "menu onDeletePermanently" })
				.Concat(new[] { Pointer("Down", "treeitem", "$b1", 100, 100), Pointer("Move", "treeitem", "$b1", 100, 140), Pointer("Up", "treeitem", "$b1", 100, 140) })
				.Concat(Drag("$b1", "treeitem", "$b1", 100, 760)).Concat(new[] { "menu onRemoveFromFolder", "$tree.CanUndo false", "$tree.DoUndo false", "$view.GetSelectedDataItemKeys" });
			string output = Run(run, script);
			string key0 = Key(output, "$b0 = $adams.GetMember 0"), key1 = Key(output, "$b1 = $adams.GetMember 1");
			string menu = After(output, Pointer("Up", "treeitem", "$b0", 100, 760));
			// The throw-away area is shown during the drag.
			Assert.Contains("event setStyleProperty ElementId=\"ThrowAwayArea\" PropertyName=\"display\" PropertyValue=\"block\"", output);
			Assert.Contains("MenuItemId=\"onRemoveFromFolder\" Text=\"Remove author: Adams\"", menu);
			Assert.Contains("MenuItemId=\"onDeletePermanently\"", menu);
			Assert.Contains("MenuId=\"afterRemoveOrDelete\"", menu);
			// The permanent delete is raised as an event carrying only b0's key.
			Assert.Contains("event deleteItems BookKeys=[\"" + key0 + "\"]", After(output, "menu onDeletePermanently"));
			Assert.Equal("\"lib_actionRemove\"", Result(output, "$tree.CanUndo false"));
			Assert.Contains("tree afterUndoRedo", After(output, "$tree.DoUndo false"));
			// The selection after the undo is compared as sorted 32-character keys, so their order
			// does not matter.
			Assert.Equal(new[] { key0, key1 }.OrderBy(k => k), Regex.Matches(Result(output, "$view.GetSelectedDataItemKeys"), @"\w{32}").Select(m => m.Value).OrderBy(k => k));
		}

		[Fact]
		public void MoveTargetPrompt_MarksTheFolders_AndATapOnOneOffersTheMove()
		{
			// The first MoveBooksCommand runs with nothing selected and returns false. After b is
			// selected, the second one starts the move-target prompt. A tap on Brown then offers
			// the move, and onMove ends the prompt.
			var run = new HostRun();
			var script = Library(run).Concat(ByAuthor).Concat(new[] { "$b = $adams.GetMember 0", "$card = $b.DataItem", "$view.MoveBooksCommand" })
				.Concat(new[] { Pointer("Down", "treeitem", "$b", 100, 100), Pointer("Move", "treeitem", "$b", 100, 140), Pointer("Up", "treeitem", "$b", 100, 140) })
				.Concat(new[] { "$view.MoveBooksCommand" }).Concat(Tap("treefolder", "$brown", 400, 140))
				.Concat(new[] { "menu onMove", "$view.IsMoveTargetPrompt", "$tree.GetStringArrayPropertyValue $card \"A\"" });
			string output = Run(run, script);
			Assert.Equal("false", Result(output, "$view.MoveBooksCommand"));
			string prompt = After(output, "$view.MoveBooksCommand", 1);
			// The folder the book comes from is marked as unable to accept it.
			Assert.Contains("event addClass ElementId=\"" + Id(output, "$adams = $root.GetMember 0") + "\" ClassName=\"cannot-accept-drops\"", prompt);
			Assert.Contains("event replaceClass ElementId=\"FolderView\" RemoveClassName=\"folder-selection\" AddClassName=\"item-selection move-target\"", prompt);
			// The move menu is anchored to the tapped folder's element.
			Assert.Contains("MenuId=\"afterMoveOrCopy\" AnchorElementId=\"" + Id(output, "$brown = $root.GetMember 1") + "\"", After(output, Pointer("Up", "treefolder", "$brown", 400, 140)));
			Assert.Equal("false", Result(output, "$view.IsMoveTargetPrompt"));
			Assert.Equal("[\"Brown\"]", Result(output, "$tree.GetStringArrayPropertyValue $card \"A\""));
		}

		[Fact]
		public void FolderPath_ShowsTheCurrentFolder_AndItsMenusSwitchFolderPropertyGroupingSortAndCloud()
		{
			// OnPathClick takes a path element id, a property code, a folder (or null) and the
			// class of the clicked path element. The sort and grouping clicks are each made twice,
			// so After's occurrence 0 and 1 give the menu before and after the toggle.
			var run = new HostRun();
			var script = Library(run).Concat(ByAuthor).Concat(new[]
			{
				"$tree.GotoFolder $brown", "$fp.OnPathClick \"p1\" \"A\" $brown \"path-property-value\"", "menu onSelectValue", "$tree.CurrentFolder",
				"$fp.OnPathClick \"p0\" \"d\" null \"path-current-property-name\"", "menu onToggleSort",
				"$fp.OnPathClick \"p0\" \"d\" null \"path-current-property-name\"",
				"$fp.OnPathClick \"p1\" \"A\" $adams \"path-property-name\"", "menu onSelectLevel", "$tree.CurrentFolder",
				"$fp.OnPathClick \"p0\" \"A\" null \"path-current-property-name\"", "menu onToggleGroup",
				"$fp.OnPathClick \"p0\" \"A\" null \"path-current-property-name\"", "menu onSelectProperty",
				"$fp.OnToggleShowCloud", "$view.get_ShowCloud"
			});
			string output = Run(run, script);
			// Going to Brown rebuilds the path, ending in a value element for that folder.
			Assert.Contains("Folder=folder(\"Brown\" #" + Id(output, "$brown = $root.GetMember 1") + ") PropertyCode=\"A\" PropertyValue=\"Brown\" ClassName=\"path-property-value\" Text=\"Brown\"", After(output, "$tree.GotoFolder $brown"));
			string values = After(output, "$fp.OnPathClick \"p1\" \"A\" $brown \"path-property-value\"");
			Assert.Contains("MenuItemId=\"onSelectLevel\" Text=\"All authors\"", values);
			Assert.Contains("MenuItemId=\"onSelectValue\" Text=\"Author: Brown\" Selected=true", values);
			// The two CurrentFolder results come after onSelectValue and onSelectLevel, in that
			// order.
			Assert.StartsWith("folder(\"Adams\"", Result(output, "$tree.CurrentFolder"));
			Assert.StartsWith("folder(root", Result(output, "$tree.CurrentFolder", 1));
			string grouping = After(output, "$fp.OnPathClick \"p0\" \"A\" null \"path-current-property-name\"");
			Assert.Contains("MenuItemId=\"onSelectProperty\" Text=\"By author\" Selected=true", grouping);
			Assert.Contains("MenuItemId=\"onToggleGroup\" Text=\"Group by whole value\" Selected=true", grouping);
			// Turning grouping off opens no subfolders.
			Assert.DoesNotContain("OpenSubFolderOperation", After(output, "menu onToggleGroup"));
			Assert.Contains("MenuItemId=\"onToggleGroup\" Text=\"No grouping\" Selected=true", After(output, "$fp.OnPathClick \"p0\" \"A\" null \"path-current-property-name\"", 1));
			Assert.Contains("MenuItemId=\"onToggleSort\" Text=\"Descending\" Selected=true", After(output, "$fp.OnPathClick \"p0\" \"d\" null \"path-current-property-name\""));
			Assert.Contains("MenuItemId=\"onToggleSort\" Text=\"Ascending\" Selected=true", After(output, "$fp.OnPathClick \"p0\" \"d\" null \"path-current-property-name\"", 1));
			Assert.Contains("ClassName=\"path-current-property-name\" Text=\"By genre\"", After(output, "menu onSelectProperty"));
			// OnToggleShowCloud turns ShowCloud off, and the getter reports false.
			Assert.Equal("false", Result(output, "$view.get_ShowCloud"));
		}

		[Fact]
		public void Scroll_FirstVisibleIsKeptAndRestored_InTheNewestFirstOrder()
		{
			var run = new HostRun();
			// Nine Adams books; with the beginners' book the library holds ten.
			var books = Enumerable.Range(1, 9).SelectMany(i => new[] { "Adams", "Book" + i }).ToArray();
			// Both scroll values, 500 and 539, are followed by an update, and both updates report
			// 539.
			run.Run(Library(run, books).Concat(new[] { "$view.NotifyScroll \"FolderView\" 500 0 0 0", "$view.UpdateFolderView", "$view.NotifyScroll \"FolderView\" 539 0 0 0", "$view.UpdateFolderView", "$tree.FirstVisible" }).ToArray());
			// Ten books newest first, three to a column at 20, 203, 386 and 569: the first column past 500 is kept.
			Assert.Contains("event setScroll ElementId=\"FolderView\" Horizontal=true ScrollValue=539", After(run.Output, "$view.UpdateFolderView"));
			Assert.Contains("event setScroll ElementId=\"FolderView\" Horizontal=true ScrollValue=539", After(run.Output, "$view.UpdateFolderView", 1));
			// Nine is read from the tree as the kept first visible item.
			Assert.Equal("9", Result(run.Output, "$tree.FirstVisible"));
			// A new run restores the same scroll before its first command.
			string restart = run.Run("$tree.FirstVisible");
			Assert.Contains("event setScroll ElementId=\"FolderView\" Horizontal=true ScrollValue=539", restart.Substring(0, restart.IndexOf("\n> ", StringComparison.Ordinal)));
		}

		[Fact]
		public void Settings_RowsColumnsDetailsAndCloud_ChangeTheLayoutAndAreKept()
		{
			var run = new HostRun();
			// Sets six rows and then one, reading the style of Brown's book before and after. It
			// also sets one column, turns details on and cloud off, and then reads the four
			// settings back in a new run.
			var script = Library(run).Concat(ByAuthor).Concat(new[]
			{
				"$b = $brown.GetMember 0", "$view.GetStyleForTreeItem $b", "$view.SetRowCount 6", "$view.SetRowCount 1", "$view.GetStyleForTreeItem $b",
				"$view.SetColumnCount 1", "$view.ShowDetails = true", "$view.set_ShowCloud false"
			});
			Run(run, script);
			string output = run.Output;
			Assert.Contains("height:198px;", Result(output, "$view.GetStyleForTreeItem $b"));
			Assert.Contains("AddClassName=\"row-count-6\"", After(output, "$view.SetRowCount 6"));
			// A row count is applied by removing all six row-count classes and adding the chosen
			// one.
			Assert.Contains("RemoveClassName=\"row-count-1 row-count-2 row-count-3 row-count-4 row-count-5 row-count-6\" AddClassName=\"row-count-1\"", After(output, "$view.SetRowCount 1"));
			Assert.Contains("height:634px;", Result(output, "$view.GetStyleForTreeItem $b", 1));
			// With one row and one column, the Adams folder's close operation carries the
			// overflown class.
			Assert.Contains("folder(\"Adams\" #", Regex.Match(After(output, "$view.SetColumnCount 1"), "CloseSubFolderOperation.*ClassForTreeFolder=\"treefolder overflown\"").Value);
			// Showing details empties the main canvas.
			Assert.Contains("event insertAdjacentHtml ElementId=\"MainCanvas\" WhereToInsert=\"innerHtml\" Html=\"\"", After(output, "$view.ShowDetails = true"));
			run.Run("AppSettings.Libraryview_rowCount", "AppSettings.Libraryview_columnCount", "AppSettings.Libraryview_showDetails", "AppSettings.Libraryview_showCloud");
			// The four setting values sit just before the last result of the second run.
			Assert.Equal(new[] { "1", "1", "true", "false" }, run.Results.GetRange(run.Results.Count - 5, 4));
		}

		[Fact]
		public void AppBar_SetsUpEveryView_ShowsHidesAndSwitchesCommands_AndRefusesAnUnknownView()
		{
			var run = new HostRun();
			// The seven views whose commands are set up one after another.
			string[] views = { "readingView", "bookinfoView", "catalogView", "cataloginfoView", "catalogregistryView", "downloadView", "libraryView" };
			// The commands are set up for each view in turn, the bar is shown and hidden, and a
			// command is shown, hidden and disabled.
			var script = views.Select(view => "$appbar.SetupCommandsForView \"" + view + "\"").Concat(new[]
			{
				"$appbar.Show", "$appbar.ShowCommands [\"cmdMoveBooks\"]", "$appbar.EnableCommands false [\"cmdUndo\"]",
				"$appbar.HideCommands true [\"cmdMoveBooks\"]", "$appbar.Hide", "$appbar.Hidden", "$appbar.SetupCommandsForView \"noSuchView\""
			});
			string output = run.Run(script.ToArray());
			// Each setup replaces the bar's HTML, with the view name as the class of the opener.
			foreach (string view in views)
				Assert.Contains("event insertAdjacentHtml ElementId=\"AppBar\" WhereToInsert=\"innerHtml\" Html=\"<DIV id=\\\"AppBarOpener\\\" class=\\\"" + view + " isNotAdFree\\\">", After(output, "$appbar.SetupCommandsForView \"" + view + "\""));
			// The library view's bar holds sixteen buttons.
			Assert.Equal(16, Regex.Matches(After(output, "$appbar.SetupCommandsForView \"libraryView\""), "<BUTTON").Count);
			Assert.Contains("event setStyleProperty ElementId=\"AppBar\" PropertyName=\"bottom\" PropertyValue=\"0px\"", After(output, "$appbar.Show"));
			Assert.Contains("event setStyleProperty ElementId=\"cmdMoveBooks\" PropertyName=\"display\" PropertyValue=\"block\"", After(output, "$appbar.ShowCommands [\"cmdMoveBooks\"]"));
			Assert.Contains("event setAttribute ElementId=\"cmdUndo\" AttributeName=\"disabled\" AttributeValue=\"disabled\"", After(output, "$appbar.EnableCommands false [\"cmdUndo\"]"));
			Assert.Contains("event setStyleProperty ElementId=\"cmdMoveBooks\" PropertyName=\"display\" PropertyValue=\"none\"", After(output, "$appbar.HideCommands true [\"cmdMoveBooks\"]"));
			Assert.Contains("event setStyleProperty ElementId=\"AppBar\" PropertyName=\"top\" PropertyValue=\"100%\"", After(output, "$appbar.Hide"));
			Assert.Equal("true", Result(output, "$appbar.Hidden"));
			// An exception is printed after "! " in that command's output, and the script goes on.
			Assert.Contains("! InvalidOperationException: Unknown viewName", After(output, "$appbar.SetupCommandsForView \"noSuchView\""));
		}

		[Fact]
		public void FirstUpdate_WithoutAResize_UsesTheCanvasSizeTheViewWasMadeWith()
		{
			var run = new HostRun();
			// The view is rebuilt with a 1200 by 800 canvas and updated with no size notice in
			// between. The canvas length operation must be printed in that first update.
			run.Run(Library(run).Concat(new[] { "$view.Dispose", "$view = new FolderView2 $tree 1200 800", "$view.UpdateFolderView" }).ToArray());
			Assert.Contains("SetMainCanvasSizeOperation Op=6 Horizontal=true CanvasLength=386", After(run.Output, "$view.UpdateFolderView"));
		}

		[Fact]
		public void FailedRefresh_LeavesNoStepsForTheNextBatch()
		{
			var run = new HostRun();
			// A definition with a shelf for one row only: three rows make the first subfolder's layout fail.
			Directory.CreateDirectory(Path.Combine(run.Data, "LocalState", "Bookshelves", "one"));
			File.WriteAllText(Path.Combine(run.Data, "LocalState", "Bookshelves", "one", "BookshelfLayout.json"), "[[{\"canvas\":[\"c.png\",500,600],\"header\":[\"h.png\",500,74,0,0,0,0],\"slots\":[[20,10,460,580]]}]]");
			run.Run(Library(run).Concat(ByAuthor).Concat(new[] { "FolderView2.LoadBookshelfDefinitionAsync \"one\"", "$view.LayoutType = \"BookshelfView\"", "$view.SetRowCount 1" }).ToArray());
			// The failed layout prints no update batch.
			Assert.DoesNotContain("event updateFolderView", After(run.Output, "$view.LayoutType = \"BookshelfView\""));
			List<string> next = Operations(After(run.Output, "$view.SetRowCount 1"));
			Assert.Single(next, op => op.StartsWith("SetupFolderViewOperation"));
			// The next batch holds one setup and three shelf operations, none left over from the
			// failed attempt.
			Assert.Equal(3, next.Count(op => op.StartsWith("SetBookshelfPropertiesOperation")));
		}

		[Fact]
		public void Window_ViewState_SnappedFilledPortraitOrLandscape()
		{
			// With the same first size, a last pair 320 or 1024 wide gives Snapped or Filled, and
			// the full 1366 gives Landscape. A portrait orientation with a full-size last pair
			// gives Portrait.
			Assert.Equal(ViewState.Snapped, new Window("landscape", 0, 0, 1366, 768, 320, 768).ViewState);
			Assert.Equal(ViewState.Filled, new Window("landscape", 0, 0, 1366, 768, 1024, 768).ViewState);
			Assert.Equal(ViewState.Portrait, new Window("portrait", 0, 0, 768, 1366, 768, 1366).ViewState);
			Assert.Equal(ViewState.Landscape, new Window("landscape", 0, 0, 1366, 768, 1366, 768).ViewState);
		}
	}
}
