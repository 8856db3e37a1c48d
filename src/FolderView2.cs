using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Scriptorium.Storage;
using Windows.Foundation;

namespace Scriptorium
{
	/// <summary>
	/// The class that switches the ms-grid style on the main canvas,
	/// and assigns the general layout parameters to all its children,
	/// i.e., the folder views, each of which is a grid itself composed of subfolders and items.
	/// </summary>
	public sealed class FolderView2
	{
		private const bool perfLoggingEnabled = true;

		private static string[] niceColors = new string[]
		{
			"AliceBlue", "AntiqueWhite", "Aqua", "Aquamarine", "Bisque",
			"BurlyWood", "CadetBlue", "Chartreuse", "DarkKhaki", "DarkOrange",
			"DarkSalmon", "DarkSeaGreen", "DeepPink", "Fuchsia", "Gold",
			"GoldenRod", "GreenYellow", "HotPink", "Khaki", "LawnGreen",
			"LightBlue", "LightCoral", "LightPink", "LightSeaGreen", "LightSteelBlue",
			"Linen", "Magenta", "MediumSeaGreen", "MediumSpringGreen", "MediumTurquoise",
			"MistyRose", "OrangeRed", "Orchid", "PaleGoldenRod", "PaleGreen",
			"Plum", "RosyBrown", "Salmon", "SandyBrown", "Silver",
			"Tan", "Turquoise", "Violet", "Wheat", "YellowGreen",
			"WhiteSmoke"
		};

		private static FolderView2 singletonFolderView;

		private static int uniqueHtmlId;

		/// <summary>height of a subfolder caption</summary>
		internal const int SubfolderHeaderHeight = 74;

		/// <summary>height of the small padding at the bottom of a subfolder grid (this is the size of the bottom small grey margin)</summary>
		private const int SubfolderFooterHeight = 11;

		/// <summary>This is the size of the left grey margin (36) minus the width of the gutter between two sub-folders (6)</summary>
		private const int scrollMarginFromLeft = 30;
		
		/// <summary>
		/// Delay in milliseconds before a folder view update is run.
		/// Controls how long have to wait after a change to the B-Tree to see the change in the cards layout.
		/// </summary>
		internal const int normalDelayBeforeUpdate = 30;

		internal static int duplicateCount = 0;

		internal const int increasedIntervalBetweenUpdates = 3000;

		internal static int minIntervalBetweenUpdates = 1000;

		public FolderView2()
		{
		}

		/// <summary>
		/// Regenerates the portion of HTML that does the actual layout.
		/// </summary>
		public FolderView2(
			[In] CardTree2 folderTree,
			[In] int mainCanvasWidth,
			[In] int mainCanvasHeight)
		{
			// Remember the singleton instance
			FolderView2.singletonFolderView = this;

			// Orientation parameters (horizontal or vertical grid arrangement).
			this.horizontal = true;

			// Pointers to objects managed outside the class (already constructed)
			this.cardTree = folderTree;

			// Pointers to objects managed inside the class (constructed here)
			this.folderPath = new FolderPathController(this);

			// Initialize core layout variables
			this.currentFolder = null;
			this.currentRule = null;
			this.bookAspectWidth = 102;
			this.bookAspectHeight = 150;
			this.bookHorizontalMargin = 20;
			this.bookVerticalMargin = 20;
			this.folderChromeWidth = 0;
			this.folderChromeHeight = FolderView2.SubfolderHeaderHeight + FolderView2.SubfolderFooterHeight;

			// Initialize layout policies (from settings)
			this.showDetails = AppSettings.Libraryview_showDetails;
			this.lastUpdateShownDetails = false;
			this.showCloud = AppSettings.Libraryview_showCloud;
			this.rowCount = (int)AppSettings.Libraryview_rowCount;
			this.columnCount = (int)AppSettings.Libraryview_columnCount;
			// In horizontal mode the breadth is the height, because the grid grows sideways and is
			// bounded vertically.
			this.mainCanvasBreadth = this.horizontal ? mainCanvasHeight : mainCanvasWidth;
			this.lastRequestedCanvasBreadth = this.mainCanvasBreadth;

			// Initialize state for A-Tree Layout
			this.html = new StringBuilder();
			this.selection = new CardTreeSelection2(this, AppSettings.Libraryview_layoutType != "TreeView" && this.horizontal);

			// Initialize current layout and other variables
			this.mainBookshelfDefinition = null;
			this.treeView = null;

			// Set the type of layout and create the related layout manager
			// This call has to be last because it may take action based
			// on all the previous initializations
			this.LayoutType = AppSettings.Libraryview_layoutType;

			// This is necessary to make sure that we recreate the
			// latest state of the most-recently updated cards first.
			// We do it here because we must wait for the completion
			// of the other initizialice first, but we must do it
			// before we start reading the folder tree for the View.
			folderTree.CardDeck.MruList.UpdateView();

			// Notify the change in the contents of the center part of the UI.
			AnalyticsTracker.SetLibraryModes(true);
		}

		public void Dispose()
		{
			AnalyticsTracker.SetLibraryModes(false);

			if (this.treeView!=null)
			{
				this.treeView.Dispose();
				this.treeView = null;
			}

			if (this.folderPath!=null)
			{
				this.folderPath.Dispose();
			}

			this.isDisposed = true;
			if (singletonFolderView==this)
			{
				singletonFolderView = null;
			}
		}

		internal bool IsDisposed
		{
			get
			{
				return isDisposed;
			}
		}

		/// <summary>Remember the new size in case we need it later, but make sure we don't</summary>
		public void ResizeFolderView(
			int mainCanvasWidth,
			int mainCanvasHeight)
		{
			if (this.isDisposed) return;
			// The new breadth is stored rather than applied; the delayed update in
			// UpdateFolderView copies it into mainCanvasBreadth.
			this.lastRequestedCanvasBreadth = this.horizontal ? mainCanvasHeight : mainCanvasWidth;
			this.UpdateFolderView();
		}

		private bool updateInProgress;
		private bool updatePostponed;
		private int lastRequestedCanvasBreadth;
		private CancellationTokenSource updateFolderViewPromiseCancellationTokenSource;
		private Task updateFolderViewPromise;
		private DateTime updateFolderViewEndTime;

		public void UpdateFolderView()
		{
			if (this.isDisposed) return;

			// When we are displaying a tree view, we delegate the computation completely to TreeView.
			if (this.treeView!=null)
			{
				this.treeView.UpdateTreeView(false, false);
				return;
			}

			// To ensure a satisfactory responsiveness and limit the consumption of memory, we only allow
			// one update at a time and we wait a delay before running any nex update after the first one has completed.
			// This way, when the user is editing the size of the current cards by dragging the slider knob with the mouse,
			// Scriptorium performs a reasonable number of updates during the editing operation, and when the editing
			// action ends the latest update is showing the final state, possibly after a slight delay, thanks to the final delayed task.
			if (this.updateInProgress)
			{
				// At most one postponed retry is queued while an update is running. Further calls
				// during that time are dropped, and the retry after 2000 ms picks up the latest
				// state.
				if (!this.updatePostponed)
				{
					this.updatePostponed = true;
					var dummyDelayAndPost = Task.Delay(2000).ContinueWith(delayTask => { this.updatePostponed = false; if (this.treeView==null) this.UpdateFolderView(); });
				}
			}
			else if (this.updateFolderViewPromise is null)
			{
				int interval;
				// Updates that follow too soon after the previous one wait
				// increasedIntervalBetweenUpdates (3000 ms) instead of normalDelayBeforeUpdate (30
				// ms).
				if (DateTime.Now - this.updateFolderViewEndTime < TimeSpan.FromMilliseconds(minIntervalBetweenUpdates))
				{
					// This is the situation where we've made an update too recently, so we must wait much longer.
					interval = FolderView2.increasedIntervalBetweenUpdates;
				}
				else
				{
					interval = FolderView2.normalDelayBeforeUpdate;
				}

				// Based on the interval computed above, we start a delayed task to run a single update
				// at the end of the delay. This way, at the end of the editing session the most recent
				// action is reflected in the card layout.
				this.updateFolderViewPromiseCancellationTokenSource = new CancellationTokenSource();
				// Both the canceled and the completed paths clear the pending task and its token
				// source at the end, so the next call can schedule again.
				this.updateFolderViewPromise = Task.Delay(interval, this.updateFolderViewPromiseCancellationTokenSource.Token).ContinueWith(delayTask =>
				{
					// Zero this member so that the next action that tries to trigger an update
					// can proceed in starting a new delayed task and so on recursively.
					if (delayTask.IsCanceled || delayTask.IsFaulted)
					{
						// do nothing
					}
					else
					{
						this.updateFolderViewPromise = null;

						if (!this.isDisposed)
						{
							// we run the update in the same thread as the progress task, without awaiting
							this.mainCanvasBreadth = this.lastRequestedCanvasBreadth;
							this.RefreshFolderViewLayout();
							this.updateFolderViewEndTime = DateTime.Now;
						}
					}

					this.updateFolderViewPromise = null;
					this.updateFolderViewPromiseCancellationTokenSource = null;
				});
			}
		}

		private void RefreshFolderViewLayout()
		{
			// If the folder view has been disposed of or there is an ongoing update, stop here.
			if (this.isDisposed || this.updateInProgress || this.treeView!=null) return;
			this.updateInProgress = true;

			try
			{
				HtmlBridge.StartGridView(this.horizontal);

				// A full relayout is needed when the folder, the grouping rule or the details mode
				// changed since the last pass. On the first pass currentRule is null, but the
				// first comparison is already true, so the || short-circuit never dereferences it.
				var layoutInitializationNeeded =
						this.currentFolder != this.cardTree.CurrentFolder ||
						this.currentRule.Property != this.currentFolder.CardGroup.Rule.Property ||
						this.currentRule.Grouping != this.currentFolder.CardGroup.Rule.Grouping ||
						this.lastUpdateShownDetails != this.showDetails;
				
				// These fields must be updated only after the comparison above, otherwise
				// layoutInitializationNeeded would always be false.
				this.lastUpdateShownDetails = this.showDetails;
				this.currentFolder = this.cardTree.CurrentFolder;
				this.currentRule = this.currentFolder.CardGroup.Rule;

				// Inform the Folder Selection Manager that a complete update has begun, passing the info about
				// the invalidation of layout. The update will continue below after a call to PurgeInvalidMembers()
				this.selection.StartViewUpdate(layoutInitializationNeeded);

				// Start the folder layout to arrange folders normally.
				// Unlike a book cover, the subfolder size is known in any case.
				AFolderLayout folderLayoutManager;
				if (this.BookshelfDefinition is not null && this.cardTree.CurrentFolder.CardGroup.Rule.Grouping == GroupingKindEnum.Disabled)
				{
					folderLayoutManager = new BookshelfLayout(this, this.cardTree.CurrentFolder);
				}
				else
				{
					folderLayoutManager = new FlowLayout(this, this.cardTree.CurrentFolder);
				}

				// Read folder members from the B-Tree
				CardTreeReaderWrapper folderReader = this.cardTree.CreateFolderReader(this.cardTree.CurrentFolder, false, this.showCloud);

				// In flatten mode, we should hide subfolders of subfolders.
				// The only question remaining is: at which depth to we start this.
				// Consider a tree of shelves that ends with book decks, with tha main
				// view at depth = N, first-level shelves at depth = N+1, etc. When
				// flatten mode is on, all cards in subshelves of second level and
				// beyond should be hidden. These shelves have a depth that is N+2
				// so we want to show those at depth++N+1 and hide the others. Conversely,
				// subshelves in the main view must be shown regardless of their level,
				// which means that when the current depth is always less than or
				// equal to N we always show subfolders.
				bool mustFlatten = this.cardTree.CurrentGroup.Depth + 1 < (this.cardTree.Depth - 1);

				// ensure that the main folder UI is completely regenerated, a full update
				HtmlBridge.OpenMainFolder();

				// Purge invalid members of the CardDeck Cache at the beginning of each update
				// when a full update is taking place (layoutInitialization). That is because
				// an invalid reference may be left behind by stray updates, mainly caused by
				// update-after-(un)hide notifications. When a full layout update is taking place,
				// we can remedy this by purging cache items that contain an invalid folder tree.
				this.PurgeInvalidMembers(layoutInitializationNeeded);

				// Iterate on top-level getting items.
				for (;;)
				{
					// Note that folderReader returns an existing CardGroup.Member (already constructed during folder rebuild)
					CardTreeNodeWrap2 folderMember = folderReader.AdvanceFolderReader();
					if (folderMember is null) break;

					// All layout-dependent elements must be recomputed so
					// that they can store the corresponding layout info.
					if (layoutInitializationNeeded)
					{
						folderMember.CardTreeNode.IsLayoutValid = false;
					}

					if (folderMember.IsFolder)
					{
						// Start the migration of a subfolder
						HtmlBridge.OpenSubFolder(folderMember);

						// Each subfolder is rendered into a grid, so a layout must be computed to fill it up
						// with elements.
						folderMember.CardTreeNode.IsLayoutValid = false;
						AFolderLayout subFolderLayoutManager;
						if (this.BookshelfDefinition is not null)
						{
							subFolderLayoutManager = new BookshelfLayout(this, folderMember);
						}
						else
						{
							subFolderLayoutManager = new FlowLayout(this, folderMember);
						}
						CardTreeReaderWrapper subFolderReader = this.cardTree.CreateFolderReader(folderMember, true, this.showCloud);

						// When flattening folders, items may appear multiple times at this stage.
						// keep track of already shown keys and drop repeated occurrences of the same key 
						HashSet<string> shownKeys = null;
						if (subFolderReader.FlattenHierarchy && mustFlatten) shownKeys = new HashSet<string>();

						// track for overflows during cards-only layout
						bool subFolderOverflown = false;

						// Iterate on members in each group of folders
						for (;;)
						{
							// The reader must read all members (possibly including sub-sub folders) because we flatten the hierarchy
							CardTreeNodeWrap2 subFolderMember = subFolderReader.AdvanceFolderReader();

							// When this member has already been found, drop it
							if (subFolderMember is not null && shownKeys is not null)
							{
								if (shownKeys.Contains(subFolderMember.CardEntry.Card.Key))
								{
									continue;
								}
								else
								{
									shownKeys.Add(subFolderMember.CardEntry.Card.Key);
								}
							}

							if (subFolderMember is null) break;

							// All layout-dependent elements must be recomputed so
							// that they can store the corresponding layout info.
							if (layoutInitializationNeeded)
							{
								subFolderMember.CardTreeNode.IsLayoutValid = false;
							}

							// Do not advance if from now on it's all overflow.
							if (!subFolderOverflown)
							{
								if (!subFolderLayoutManager.AdvanceFolderLayout(subFolderMember))
								{
									subFolderOverflown = true;
								}

								// During a normal update we also try to patch the selection use by undo.
								this.selection.NormalizeItemPositionAndSelectionAfterUndo(subFolderMember);
							}
							HtmlBridge.EnsureTreeItemElement(subFolderMember, subFolderOverflown);
							// An overflown member keeps its layout flagged invalid so that a later
							// pass recomputes it.
							subFolderMember.CardTreeNode.IsLayoutValid = !subFolderOverflown;
						}

						// Finish the subfolder and put it in the folder layout
						subFolderLayoutManager.SetFolderSize(folderMember);

						// The subfolder's size must be set before the parent layout places it,
						// because AdvanceFolderLayout reads that size.
						folderLayoutManager.AdvanceFolderLayout(folderMember);
						HtmlBridge.CloseSubFolder(folderMember, GetClassForTreeFolder(folderMember, subFolderOverflown), this.GetStyleForTreeFolder(folderMember), GetStyleForTreeFolderHeader(folderMember), this.GetStyleForTreeFolderCanvas(folderMember));
						folderMember.CardTreeNode.IsLayoutValid = true;
					}
					else
					{
						// During a normal update we also try to patch the selection use by undo.
						this.selection.NormalizeItemPositionAndSelectionAfterUndo(folderMember);

						folderLayoutManager.AdvanceFolderLayout(folderMember);
						HtmlBridge.EnsureTreeItemElement(folderMember, false);
						folderMember.CardTreeNode.IsLayoutValid = true;
					}
				}

				// I left this call also in case the folder is empty.
				this.PurgeInvalidMembers(layoutInitializationNeeded);

				// Finish the main folder and put it in the folder layout
				HtmlBridge.CloseMainFolder();

				// When we select the bookshelf view, the grid has been fully constructed in a setupper
				// routine, so we don't want to apply further changes. The grid definition for the bookshelf
				// is stored into the definition. For all the other cases, we still apply the main folder
				// layout policy.
				folderLayoutManager.SetFolderSize(null);

				// Change the current number of rows of the main grid
				HtmlBridge.ReplaceClass("FolderView", "row-count-1 row-count-2 row-count-3 row-count-4 row-count-5 row-count-6", "row-count-" + this.rowCount);

				// IMPORTANT: If the UI was disposed or if the layout type has changed, we can no longer update it.
				// Failing to add this test may result in TreeView.GetClassForTreeFolder() being called after this.treeView has been set to null.
				// If this happens, an inner call to UpdateFolderView() may be created by the treeview was disposed and this may possibly lead to a loop.
				if (this.IsDisposed || this.treeView is not null)
				{
					HtmlBridge.ClearEvents();
				}
				else
				{
					// Finish HTML manipulation of DOM at a single point, after everything has been assembled
					HtmlBridge.FlashEvents();

					// If we have to synchronize an undo operation after a significant edit
					// operation that changes the document's layout, we do it here after the update is complete.
					this.selection.FinishViewUpdate();

					// IMPORTANT: After we've completed assigning events ot new or changed members, we must 
					// finalize the update of the folder path view, which updates the grouping/sorting
					// controls and the select/copy-move/delete buttons before we can workg on the new objects
					// (The following function updated the path area above the folder, which includes the
					// grouping/sorting controls that have related events in their DOM objects).
					if (this.folderPath is not null)
					{
						this.folderPath.UpdateFolderPathView();
					}

					this.RestoreFirstVisible(FolderView2.scrollMarginFromLeft);
				}
			}
			catch (Exception)
			{
				AnalyticsTracker.CountError(162);
				HtmlBridge.ClearEvents();
			}
			this.updateInProgress = false;
		}

		private void PurgeInvalidMembers(bool fullUpdate)
		{
			// Parameter OUTPUT: invalidNodes
			var invalidNodes = this.cardTree.ExtractPurgedNodes();

			// Skip this step when we get a full update notification, and iterate the rest
			if (!fullUpdate && invalidNodes is not null)
			{
				for (var i = 0; i < invalidNodes.Length; ++i)
				{
					var ivm = invalidNodes[i];
					if (ivm.HtmlElementId != 0)
					{
						// We need to remove the element using both its tag and its unique ID because
						// we must ensure that we do not delete a new element that has just been added
						// by other code but it's not yet deallocated at the moment of this update.
						HtmlBridge.RemoveElement(ivm.HtmlElementId.ToString());

						// The id is reset to 0 so that the element is not removed twice and
						// GetHtmlForTreeItem assigns a new id.
						ivm.HtmlElementId = 0;
					}
				}
			}
		}

		public static int GetUniqueHtmlId()
		{
			// Ids start at 1 and only grow, so 0 can serve as the "no element" marker used
			// elsewhere.
			return ++FolderView2.uniqueHtmlId;
		}

		public string GetHtmlForSubfolder(CardTreeNodeWrap2 treeFolder)
		{
			if (this.treeView is not null) return this.treeView.GetHtmlForSubfolder(treeFolder);

			html.Clear();
			treeFolder.HtmlElementId = GetUniqueHtmlId();
			// The row heights here must match GetStyleForTreeFolder and folderChromeHeight, which
			// is 74 + 11 = 85.
			HtmlBridge.AppendHtml(html, "<DIV id=\"{id}\" class=\"treefolder\" style=\"-ms-grid-rows:" + FolderView2.SubfolderHeaderHeight + "px 1fr " + FolderView2.SubfolderFooterHeight + "px;\"><DIV class=\"treefolder-header\"><SPAN class=\"treefolder-check\"></SPAN>{title}</DIV><DIV class=\"treefolder-canvas\"></DIV></DIV>", new string[]
			{
				"id", treeFolder.HtmlElementId.ToString(),
				"title", WebUtility.HtmlEncode(treeFolder.FormattedGroupingValue.Replace("/", "/ "))
			});
			return this.html.ToString();
		}

		public string GetClassForTreeFolder(CardTreeNodeWrap2 treeFolder, bool overflown)
		{
			if (this.treeView is not null) return this.treeView.GetClassForTreeFolder(treeFolder);

			if (!overflown) return "treefolder";
			else return "treefolder overflown";
		}

		private string GetStyleForTreeFolder(CardTreeNodeWrap2 treeFolder)
		{
			// VERY IMPORTANT: the -ms-grid-rows and -ms-grid-columns attributes must be specified
			// at this level because this is the ancestor of all levels.
			return "left:" + treeFolder.HtmlLeft + "px; top:" + treeFolder.HtmlTop + "px; " +
				"-ms-grid-rows:" + FolderView2.SubfolderHeaderHeight + "px 1fr " + FolderView2.SubfolderFooterHeight + "px;";
		}
			
		private string GetStyleForTreeFolderHeader(CardTreeNodeWrap2 treeFolder)
		{
			return "width:" + treeFolder.HtmlWidth + "px;";
		}

		private string GetStyleForTreeFolderCanvas(CardTreeNodeWrap2 treeFolder)
		{
			return "width:" + treeFolder.HtmlWidth + "px; height:" + treeFolder.HtmlHeight + "px;";
		}

		public string GetClassForTreeItem(CardTreeNodeWrap2 treeItem)
		{
			if (this.treeView is not null) return this.treeView.GetClassForTreeItem(treeItem);

			var cloudStatus = treeItem.CardEntry.Card.CloudStatus;

			// Cancel any background coloring if the library is not connected
			if (!this.CardTree.Library.IsLibraryConnected && cloudStatus != "sync-cloud-only") cloudStatus = "";

			return "treeitem " + cloudStatus;
		}

		public string GetStyleForTreeItem(CardTreeNodeWrap2 treeItem)
		{
			if (this.treeView is not null) return this.treeView.GetStyleForTreeItem(treeItem);

			var card = treeItem.CardEntry;
			var bookCard = (ABookCard)card.Card;
			return "background-image: url('" + bookCard.BookCoverUrl + "'); " +
				"width:" + card.HtmlWidth + "px; " +
				"height:" + card.HtmlHeight + "px; " +
				"left:" + card.HtmlLeft + "px; " +
				"top:" + card.HtmlTop + "px;";
		}

		public string GetHtmlForTreeItem(
			CardTreeNodeWrap2 treeItem, 
			bool mainLevel)
		{
			if (this.treeView is not null) return this.treeView.GetHtmlForTreeItem(treeItem);

			// An existing id is reused so that the element already in the page keeps matching this
			// member.
			if (treeItem.HtmlElementId == 0)
			{
				treeItem.HtmlElementId = GetUniqueHtmlId();
			}

			var bookCard = (ABookCard)treeItem.CardEntry.Card;
			// The class and style are HTML-encoded because they are placed inside double-quoted
			// attributes.
			var treeHtml = "<DIV id=\"" + treeItem.HtmlElementId + "\" class=\"" + WebUtility.HtmlEncode(GetClassForTreeItem(treeItem)) + "\" style=\"" + WebUtility.HtmlEncode(GetStyleForTreeItem(treeItem)) + "\">" +
					"<DIV class=\"treeitem-check\"></DIV>";
			if (this.showDetails || bookCard.MustShowDetails) treeHtml +=
					"<DIV class=\"book-information\" style=\"background:" + GetUniqueColor(treeItem.CardEntry.Card.Key) + "\">" +
					"<DIV class=\"book-author\">" + WebUtility.HtmlEncode(bookCard.FirstAuthor) + "</DIV>" +
					"<DIV class=\"book-title\">" + WebUtility.HtmlEncode(TitleProperty.Definition.GetStoredValue(bookCard).AsString) + "</DIV>" +
					"</DIV>";
			treeHtml += "</DIV>";

			return treeHtml;
		}

		/// <summary>
		/// Returns a constant value for every unique string.
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		static string GetUniqueColor(
			string key)
		{
			// The index is the sum of character codes modulo the palette size, so equal keys
			// always get the same color. For example, "AB" gives 65 + 66 = 131, and 131 % 46 = 39,
			// which is "Silver". A long key could overflow int into a negative sum, which would
			// make the index negative.
			int index = 0;
			for (int character = 0; character < key.Length; ++character)
			{
				index += key[character];
			}
			return niceColors[index % niceColors.Length];
		}

		[Conditional("TRACE")]
		internal static void Log(
			string message)
		{
		}

		[Conditional("TRACE")]
		internal static void Log(
			string format, int value)
		{
			// Nothing is logged for an empty format string.
			if (format != "")
			{
				FolderView2.Log(String.Format(format.Replace("%u", "%d"), value));
			}
		}

		[Conditional("TRACE")]
		internal static void Log(
			string format, long value)
		{
			if (format != "")
			{
				FolderView2.Log(format.Replace("%u", ""));
			}
		}


		public static void ClearMinIntervalBetweenUpdates()
		{
			minIntervalBetweenUpdates = 0;
		}

		/* Various paths */
		private TreeView treeView;
		private CardTreeNodeWrap2 currentFolder;
		private QueryRule currentRule;
		private FolderPathController folderPath;
		bool isDisposed;

		/* Operation modes */
		bool horizontal;

		/* Card tree */
		private CardTree2 cardTree;

		/* Documents displayed in the UI */
		internal StringBuilder html;
		internal CardTreeSelection2 selection;

		/* Settings: Controls the position and appearance of the UI relative to the parent DIV */
		BookshelfMatrix mainBookshelfDefinition;
		private int mainCanvasBreadth;

		/// <summary>Aspect ratio of a book cover (width:height).</summary>
		float bookAspectWidth = 102.0f;
		float bookAspectHeight = 150.0f;

		int bookHorizontalMargin = 20;
		int bookVerticalMargin = 20;
		int rowCount;
		int columnCount;
		int folderChromeWidth;
		int folderChromeHeight;

		bool showDetails;
		bool lastUpdateShownDetails;
		bool showCloud = AppSettings.Libraryview_showCloud;

		/* Configuration items */
		internal int FolderChromeWidth { get => folderChromeWidth; }
		internal int FolderChromeHeight { get => folderChromeHeight; }
		internal int BookHorizontalMargin { get => bookHorizontalMargin; }
		internal int BookVerticalMargin { get => bookVerticalMargin; }
		internal float BookAspectWidth { get => bookAspectWidth; }
		internal float BookAspectHeight { get => bookAspectHeight; }
		#region public string LayoutType

		public string LayoutType
		{
			get
			{
				if (this.treeView is not null) return "TreeView";
				if (this.mainBookshelfDefinition is not null) return "BookshelfView";
				return "GridView";
			}
			set
			{
				// Setting the current type again does nothing, so the canvas is not wiped.
				if (this.LayoutType == value) return;
				// The scroll position is reset only when the type differs from the saved setting,
				// so restoring the saved type at startup keeps the previous scroll position.
				if (value != AppSettings.Libraryview_layoutType) this.cardTree.FirstVisible = 0;
				this.currentFolder = null;
				this.currentRule = null;

				// Any value other than the tree or bookshelf types falls back to the grid view.
				if (value != "TreeView" && value != "BookshelfView")
				{
					this.mainBookshelfDefinition = null;
					if (this.treeView is not null)
					{
						this.treeView.Dispose();
						this.treeView = null;
					}
					this.selection.HorizontalOrientation = this.horizontal;
					HtmlBridge.ReplaceClass("FolderView", "TreeView BookshelfView", "GridView");
					AnalyticsTracker.ModeLibraryViewLayout("gv");
					AppSettings.Libraryview_layoutType = "GridView";
				}
				else if (value=="TreeView")
				{
					this.mainBookshelfDefinition = null;
					this.treeView = new TreeView(this.cardTree, this.folderPath, this.html, this.selection);
					this.selection.HorizontalOrientation = false;
					// The current folder is forced open so that the tree shows its contents
					// immediately.
					this.cardTree.CurrentFolder.SetOpened(this.cardTree, true);
					HtmlBridge.ReplaceClass("FolderView", "GridView BookshelfView", "TreeView");
					AnalyticsTracker.ModeLibraryViewLayout("tv");
					AppSettings.Libraryview_layoutType = "TreeView";
				}
				else if (value=="BookshelfView")
				{
					// If no bookshelf definition has been cached, the mode is left unchanged, but
					// the canvas is still cleared and redrawn below.
					if (BookshelfMatrix.CachedBookshelfDefinition is not null)
					{
						if (this.treeView is not null)
						{
							this.treeView.Dispose();
							this.treeView = null;
						}
						this.mainBookshelfDefinition = BookshelfMatrix.CachedBookshelfDefinition;
						this.selection.HorizontalOrientation = this.horizontal;
						HtmlBridge.ReplaceClass("FolderView", "GridView TreeView", "BookshelfView");
						AnalyticsTracker.ModeLibraryViewLayout("bs");
						AppSettings.Libraryview_layoutType = "BookshelfView";
					}
				}

				// The next line erases all content of the Folder View.
				HtmlBridge.InsertAdjacentHtml("MainCanvas", "innerHtml", "");

				this.folderPath.UpdateFolderPathView();
				this.UpdateFolderView();
			}
		}

		#endregion

		internal CardTree2 CardTree { get => this.cardTree; }

		#region public CardTree2 FolderTree

		public CardTree2 FolderTree
		{
			get => this.cardTree;
		}

		#endregion

		public FolderPathController FolderPath { get => this.folderPath; }
		#region public bool ShowCloud

		public bool ShowCloud
		{
			get => this.showCloud;
			set
			{
				if (this.showCloud != value)
				{
					// The update is requested before showCloud changes, but it runs only after a
					// delay, so it reads the new value.
					this.selection.Clear();
					this.UpdateFolderView();
					this.showCloud = value;
					AppSettings.Libraryview_showCloud = value;
					AnalyticsTracker.CountFolderBookInfoSwitch();
					AnalyticsTracker.ModeFolderBookInfo(value.ToString());
				}
			}
		}

		#endregion

		#region public int ColumnCount

		public int ColumnCount
		{
			get => this.columnCount;
		}

		#endregion

		#region public int RowCount

		public int RowCount
		{
			get => this.rowCount;
		}

		#endregion

		public void SetRowCount(int rowCount)
		{
			if (this.rowCount != rowCount)
			{
				this.rowCount = rowCount;
				AppSettings.Libraryview_rowCount = rowCount;
				AnalyticsTracker.CountFolderRowSettings();
				this.UpdateFolderView();
			}
		}

		public void SetColumnCount(int columnCount)
		{
			if (this.isDisposed) return;
			if (this.columnCount != columnCount)
			{
				this.columnCount = columnCount;
				AppSettings.Libraryview_columnCount = columnCount;
				AnalyticsTracker.CountFolderColumnSettings();
				this.UpdateFolderView();
			}
		}

		internal bool Horizontal { get => this.horizontal; }

		internal int MainCanvasBreadth { get => this.mainCanvasBreadth; }

		#region public bool ShowDetails

		public bool ShowDetails
		{
			get => this.showDetails;
			set
			{
				if (this.isDisposed) return;
				if (this.showDetails != value)
				{
					this.showDetails = value;
					AppSettings.Libraryview_showDetails = value;
					this.UpdateFolderView();
				}
			}
		}

		#endregion

		public static IAsyncOperation<bool> LoadBookshelfDefinitionAsync([In] string bookshelfCode)
		{
			return AsyncInfo.Run(ct => BookshelfMatrix.LoadAsync(bookshelfCode));
		}

		internal BookshelfMatrix BookshelfDefinition { get => this.mainBookshelfDefinition; }

		#region Selection-related methods

		public void SetDataItemsAffectedByUndoRedo([ReadOnlyArray] string[] dataItemsAffectedByUndoRedo)
		{
			if (this.isDisposed) return;
			this.selection.SetDataItemsAffectedByUndoRedo(dataItemsAffectedByUndoRedo);
		}

		public string[] GetSelectedDataItemKeys()
		{
			return this.selection.GetSelectedDataItemKeys();
		}

		public CardTreeNodeWrap2[] GetSelectedFolders()
		{
			return this.selection.GetSelectedFolders();
		}

		public void EnterSelectionModeCommand()
		{
			if (this.selection.IsEmpty && !this.selection.IsSelectionPrompt) this.selection.SetSelectionPrompt();
		}

		public bool IsSelectionPrompt { get => this.selection.IsSelectionPrompt; }

		public bool IsMoveTargetPrompt { get => this.selection.IsMoveTargetPrompt; }

		public void ClearSelection()
		{
			this.selection.Clear();
		}

		public bool CanMoveOrCopySelection()
		{
			return this.selection.CanMoveOrCopySelection();
		}

		public bool MoveBooksCommand()
		{
			return this.selection.SetMoveTargetPrompt();
		}

		/// <summary>Causes the download of some books or the selection.</summary>
		/// <param name="bookKey">If present, the corresponding book is downloaded, and the current selection is ignored. Otherwise all selected books are downloaded.</param>
		public IAsyncAction DownloadBooksFromLibraryCommand(string bookKey)
		{
			// The key is normalized before the emptiness test; a null or empty key means the
			// current selection is downloaded.
			HtmlBridge.InStr(ref bookKey);
			string[] bookKeys = string.IsNullOrEmpty(bookKey) ? this.GetSelectedDataItemKeys() : new string[] {
				bookKey
			};
			// The keys are captured before the selection is cleared, so the download still
			// receives them.
			this.selection.Clear();
			return AsyncInfo.Run(async ct =>
			{
				await this.CardTree.Library.DownloadFromLibraryAsync(bookKeys);
			});
		}

		public void EnterGroupCommand()
		{
			this.selection.EnterGroupCommand();
		}

		#endregion

		#region Mouse handling callback methods

		public void NotifyScroll(
			string elementId,
			int folderViewScrollLeft,
			int folderViewScrollTop,
			int mainCanvasScrollLeft,
			int mainCanvasScrollTop)
		{
			if (this.isDisposed) return;

			// We get these notification every time we scroll a page, including when the drag carets cause the scroll
			// and this code erases the selection. Factually the state of the UI is unchanged when we enter this statement
			// for which it's pointless to do anything here.
			if (this.selection.IsInDraggingState)
			{
				return;
			}

			this.selection.NotifyScroll();

			if (this.treeView is not null)
			{
				this.treeView.NotifyScroll(elementId, mainCanvasScrollLeft, mainCanvasScrollTop);
				return;
			}

			int firstVisible;

			if (this.currentFolder.CardGroup.Rule.Sort == SortOrder.Ascending)
			{
				firstVisible = 0;
				for (int index = 0; index < this.currentFolder.CardGroup.Members.Count; ++index)
				{
					var eventTargetMember = this.currentFolder.GetMember(index);
					if ((this.horizontal && eventTargetMember.HtmlLeft > folderViewScrollLeft) ||
						(!this.horizontal && eventTargetMember.HtmlTop > folderViewScrollTop))
					{
						firstVisible = index;
						break;
					}
				}
			}
			else
			{
				firstVisible = this.currentFolder.CardGroup.Members.Count - 1;
				for (int index = this.currentFolder.CardGroup.Members.Count - 1; index >= 0; --index)
				{
					var eventTargetMember = this.currentFolder.GetMember(index);
					if ((this.horizontal && eventTargetMember.HtmlLeft > folderViewScrollLeft) ||
						(!this.horizontal && eventTargetMember.HtmlTop > folderViewScrollTop))
					{
						// Descending order counts the position from the end of the member list, so
						// a folder shown in reverse keeps the same stored value. For example, with
						// 10 members and the match at index 6, the stored value is 9 - 6 = 3.
						firstVisible = (this.currentFolder.CardGroup.Members.Count - 1) - index;
						break;
					}
				}
			}
			this.cardTree.FirstVisible = firstVisible;
		}

		void RestoreFirstVisible(
			int scrollMarginFromStart)
		{
			var firstVisible = 0;
			if (this.currentFolder.CardGroup.Rule.Sort == SortOrder.Ascending)
			{
				firstVisible = this.cardTree.FirstVisible;
			}
			else
			{
				// This mirrors the descending branch of NotifyScroll: with 10 members and a stored
				// value of 3, this gives 9 - 3 = 6.
				firstVisible = (this.currentFolder.CardGroup.Members.Count - 1) - this.cardTree.FirstVisible;
			}
			// The value is clamped so GetMember is never asked for an index past the end. With an
			// empty folder, Count - 1 is -1 and Math.Max brings the result back to 0.
			firstVisible = Math.Max(0, Math.Min(firstVisible, this.currentFolder.CardGroup.Members.Count - 1));

			// This check fails only when the folder has no members. In that case firstVisible
			// stays 0, and the scroll is set to minus the margin.
			if (firstVisible < this.currentFolder.CardGroup.Members.Count)
			{
				var targetMember = this.currentFolder.GetMember(firstVisible);
				firstVisible = this.horizontal ? targetMember.HtmlLeft : targetMember.HtmlTop;
			}
			// The margin is subtracted so the first visible member lands just right of the left
			// grey margin instead of flush against the edge.
			HtmlBridge.SetScroll("FolderView", this.horizontal, firstVisible - scrollMarginFromStart);
		}

		public void PointerDown(
			int pointerId,
			bool leftClick,
			string clickedElementClassName,
			CardTreeNodeWrap2 contextFolderMember,
			int clientX,
			int clientY,
			int folderViewLeft,
			int folderViewTop,
			int folderViewWidth,
			int folderViewHeight,
			int folderViewScrollLeft,
			int folderViewScrollTop,
			int mainCanvasLeft,
			int mainCanvasTop,
			int mainCanvasWidth,
			int mainCanvasHeight,
			int mainCanvasScrollLeft,
			int mainCanvasScrollTop)
		{
			if (this.isDisposed) return;
			if (!leftClick || contextFolderMember == null) return;

			// Clicks on the folder opener or icon never start a drag, because PointerUp handles
			// them as toggles or menus.
			if (clickedElementClassName != "treefolder-opener" &&
				clickedElementClassName != "treefolder-icon" &&
				!this.selection.IsMoveTargetPrompt)
			{
				this.selection.StartDragging(contextFolderMember, leftClick, pointerId, clientX, clientY);
			}
		}

		public void PointerMove(
			int pointerId,
			bool leftClickOrMove,
			string clickedElementClassName,
			CardTreeNodeWrap2 contextFolderMember,
			int clientX,
			int clientY,
			int folderViewLeft,
			int folderViewTop,
			int folderViewWidth,
			int folderViewHeight,
			int folderViewScrollLeft,
			int folderViewScrollTop,
			int mainCanvasLeft,
			int mainCanvasTop,
			int mainCanvasWidth,
			int mainCanvasHeight,
			int mainCanvasScrollLeft,
			int mainCanvasScrollTop)
		{
			if (this.isDisposed) return;
			if (!leftClickOrMove) return;

			this.selection.Drag(
				pointerId, contextFolderMember,
				clientX, clientY,
				folderViewLeft, folderViewTop, folderViewWidth, folderViewHeight, folderViewScrollLeft, folderViewScrollTop,
				mainCanvasLeft, mainCanvasTop, mainCanvasWidth, mainCanvasHeight, mainCanvasScrollLeft, mainCanvasScrollTop);
		}

		public void PointerUp(
			int pointerId,
			bool leftClick,
			string clickedElementClassName,
			CardTreeNodeWrap2 contextFolderMember,
			int clientX,
			int clientY,
			int folderViewLeft,
			int folderViewTop,
			int folderViewWidth,
			int folderViewHeight,
			int folderViewScrollLeft,
			int folderViewScrollTop,
			int mainCanvasLeft,
			int mainCanvasTop,
			int mainCanvasWidth,
			int mainCanvasHeight,
			int mainCanvasScrollLeft,
			int mainCanvasScrollTop)
		{
			if (this.isDisposed) return;

			if (clickedElementClassName == "treefolder-opener")
			{
				this.ToggleFolderOpen(contextFolderMember, mainCanvasScrollTop);
			}
			else if (clickedElementClassName == "treefolder-icon")
			{

				// Any drag started before the icon click is cancelled before the menu opens.
				this.selection.CancelDrag(false);
				this.ShowGroupingSortingMenu(contextFolderMember, mainCanvasScrollTop);
			}
			else if (this.selection.IsMoveTargetPrompt)
			{
				// Search for the drop target based on the element on which the move/copy target prompt was first displayed
				if (this.selection.FindDropTarget(contextFolderMember)) this.selection.ShowMoveOrCopyMenu();
			}
			else
			{
				this.selection.FinishDragging(
					pointerId, clientX, clientY,
					folderViewTop, folderViewHeight, mainCanvasLeft, mainCanvasWidth, mainCanvasScrollTop);
			}
		}

		internal void ToggleFolderOpen(CardTreeNodeWrap2 contextFolderMember, int mainCanvasScrollTop)
		{
			AnalyticsTracker.CountFolderToggleOpen();
			// The tree view stores the target member and offset before the toggle, so the scroll
			// position can be kept afterwards.
			if (this.treeView is not null) this.treeView.StoreCurrentTargetMemberWithOffset(contextFolderMember, mainCanvasScrollTop);
			contextFolderMember.SetOpened(this.cardTree, !contextFolderMember.Opened);
			this.UpdateFolderView();
		}

		private void ShowGroupingSortingMenu(CardTreeNodeWrap2 contextFolderMember, int mainCanvasScrollTop)
		{
			// The menu opens only when no selection, selection prompt or move prompt is active.
			if (this.selection.IsEmpty && !this.selection.IsSelectionPrompt && !this.selection.IsMoveTargetPrompt)
			{
				// This function prompts for the GroupingSortingProperty of a folder view while in a tree view
				if (this.treeView is not null) this.treeView.StoreCurrentTargetMemberWithOffset(contextFolderMember, mainCanvasScrollTop);
				// The anchor id is the folder's element id followed by "icon".
				this.folderPath.ShowGroupingSortingMenu(contextFolderMember.CardGroup.Rule.Property.Code, contextFolderMember.HtmlElementId + "icon", "left", false, true, true);
			}
		}

		public void PointerCancel(
			int pointerId)
		{
			this.selection.CancelDrag(false);
		}

		#endregion
	}
}
