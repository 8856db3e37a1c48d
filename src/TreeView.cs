using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Scriptorium
{
    internal sealed class TreeView
    {
        //
        // Constants
        //
        private const string iconRootFolder = "\uE1D3";
        private const string iconPropertyDeviceCloud = "\uE28D";
        private const string iconPropertyGenre = "\uE189";
        private const string iconPropertyCategory = "\uE1CB";
        private const string iconPropertyAuthor = "\uE181";
        private const string iconPropertyTitle = "\uE185";
        private const string iconPropertyTimeLoaded = "\uE2AD";
        private const string iconPropertyDatePublished = "\uE162";
        private const string iconSeriesProperty = "\uE2B2";
        /// <summary>
        /// Every other icon is a glyph code; this one is a literal character shown as it is.
        /// </summary>
        private const string iconPropertySeriesNumber = "№";
        private const string iconPropertyUnknown = "\uE1F3";
        private const string iconCheckMark = "\uE0E7";
        private const string iconMoveTarget = "\uE1AE";
        private const string iconOpenerClosed = "▶";
        private const string iconOpenedOpened = "▼";
        private const int clickMovementSensitivity = 10;

        //
        // Variable sizes as defined in the CSS file for library's tree folders and items
        //
        private const int closedFolderHeight = 65;      //look up in CSS treefolder
        /// <summary>
        /// These heights must match the CSS. The scroll arithmetic below converts pixels to members
        /// with them, so a style change without updating these values restores the wrong position.
        /// </summary>
        private const int openedFolderHeaderHeight = 51; //look up in CSS #MainCanvas .folderopened .treefolder-header
        private const int itemHeight = 80;               //look up in CSS treeitem

        //
        // Allow for a minimal overshot
        //
        private const int maximumTopClippingHeight = 0;

        //
        // Ownership and recursive state
        //
        private bool isDisposed;
        private readonly CardTree2 cardTree;
        private readonly FolderPathController folderPath;
        private readonly StringBuilder html;
        private CardTreeNodeWrap2 currentFolder;
        private Query currentQuery;

        //
        // Async state and deferred refreshes
        //
        private bool refreshIsRunning;
        private CancellationTokenSource refreshPromise;
        private CancellationTokenSource confirmingUpdatePromise;

        //
        // Scroll state
        //
        private CardTreeNodeWrap2 currentTargetMember;
        private int currentTargetMemberScrollOffset;
        private int lastRequestedScrollTop;

        //
        // Selection state
        //
        private readonly CardTreeSelection2 selection;

        //
        // Constructors
        //
        internal TreeView(CardTree2 cardTree, FolderPathController folderPath, StringBuilder html, CardTreeSelection2 selection)
        {
            this.cardTree = cardTree;
            this.folderPath = folderPath;
            this.html = html;
            this.selection = selection;
        }

        //
        // Tear down the tree view object to prevent further refreshes. Used on shutdown so that 
        // hanging asynchronous operations cannot come back in and access some of the cached data
        //
        internal void Dispose()
        {
            this.isDisposed = true;
        }


        //
        // The outside world may request the tree view to be rebuilt.
        //
        // Addional async requests will be queued up and can conflate until the refresh task
        // has got in.
        //
        // When a task does conflate, then a new promise for the incoming task is set to check
        // after a timeout whether the result was actually changed or not. This is for stability.
        // Sooner or later the i/o thread has slowed down or we have found a stable resolution.
        //
        internal void UpdateTreeView(bool fullUpdate, bool isConfirmingUpdateRequest)
        {
            // Abort if the page that the view was based upon has been navigated away
            if (this.isDisposed) return;

            if (fullUpdate)
            {
                // In this case, the Query has to be completely regenerated, so we discard
                // the fast comparison (see variables caches at top of function)
                this.currentQuery = null;
            }

            // Handle multiple calls to RefreshTreeView that are being requested by
            // multiple threads by queueing up the requests and having them conflate by 30 msecs
            if (this.refreshPromise != null)
            {
                // The initial phase of the confirming update promise check has already finished - it can only be finished
                // when the tree view update was done, and obviously an incoming promise has now been registered, but
                // that might miss the final tree view refresh triggered by the task. So, need to cancel and set a new
                // delayed task check.
                if (this.refreshIsRunning && this.confirmingUpdatePromise == null)
                {
                    // This is the case that that when multiple parallel threads call RefreshTreeView, some may then
                    // conflate into subsequent refreshes. To make sure that refreshes are correctly updating with
                    // a view from the current database, a secondary check is set up
                    this.confirmingUpdatePromise = new CancellationTokenSource();
                    Task.Delay(2000, this.confirmingUpdatePromise.Token).ContinueWith(delayTask =>
                    {
                        // The field is cleared whether the delay ran out or was cancelled, so a
                        // later conflated request can schedule a new confirmation.
                        this.confirmingUpdatePromise = null;
                        if (!delayTask.IsCanceled)
                        {
                            this.UpdateTreeView(fullUpdate: false, isConfirmingUpdateRequest: true);
                        }
                    });
                }
            }
            else
            {
                this.refreshPromise = new CancellationTokenSource();
                Task.Delay(30, this.refreshPromise.Token).ContinueWith(delayTask =>
                {
                    // The refresh promise is cleared after the refresh returns, so requests that
                    // arrive while the redraw runs are conflated rather than starting a second
                    // delay.
                    if (!delayTask.IsCanceled && !delayTask.IsFaulted && !this.isDisposed)
                    {
                        this.RefreshTreeView(isConfirmingUpdateRequest);
                    }
                    this.refreshPromise = null;
                });
            }
        }


        //
        // Redraw the tree view based on the cardTree object's state
        //
        private void RefreshTreeView(bool isConfirmingUpdateRequest)
        {
            //
            // Bail out if the TreeView object has already been disposed
            //
            if (this.isDisposed || this.refreshIsRunning) return;

            try
            {
                //
                // It has been established that all concurrency cancellation criteria were checked at this point. So now it is time
                // to really do a refresh. 
                //
                if (this.confirmingUpdatePromise != null)
                {
                    // The refresh now running already reflects the latest state, so the pending 2
                    // s confirmation would be redundant.
                    this.confirmingUpdatePromise.Cancel();
                    this.confirmingUpdatePromise = null;
                }

                //
                // This is the loop indicator that no other refresh operations can be run right now
                //
                this.refreshIsRunning = true;

                //
                // Detect whether the tree view needs to "run parallel" with the last tree view write out, or 
                // whether the update can be optimized by keeping the GUI online
                //
                bool hasQueryChanged = (this.currentFolder != this.cardTree.CurrentFolder ||
                    (this.currentQuery == null || !this.cardTree.Query.IsEquivalent(this.currentQuery)));
                this.currentFolder = this.cardTree.CurrentFolder;
                // A clone is kept so that later changes to the tree's query still compare as
                // different next time.
                this.currentQuery = this.cardTree.Query.Clone();

                //
                // Initialize the actual update round
                //
                this.selection.StartViewUpdate(hasQueryChanged);

                //
                // Update tree - lock so that the card deck does not change underneath the update run
                //
                lock (this.cardTree.CardDeck)
                {
                    //
                    // Harvest unavailable items
                    //
                    PurgeInvalidMembers(this.cardTree.RootGroup, hasQueryChanged);

                    //
                    // And now update the tree
                    //
                    HtmlBridge.StartTreeView();
                    this.RefreshTreeViewRecursively(this.currentFolder.CardGroup);
                    HtmlBridge.EndTreeView();
                }

                // Dispose can happen while drawing; queued DOM events are then dropped rather than
                // flushed into a page that is gone.
                if (this.isDisposed)
                {
                    HtmlBridge.ClearEvents();
                }
                else
                {
                    HtmlBridge.FlashEvents();

                    //
                    // Purge out all folders from the open status hash set, which have not been visited by the update routine (deleted)
                    //
                    CardGroup.PurgeOpenedStatusSet(this.cardTree, null);

                    //
                    // Finalize the update round, performs an optimization and end with extra updates if needed
                    //
                    this.selection.FinishViewUpdate();

                    //
                    // Restore the position to the first visible item
                    //
                    this.RestoreFirstVisible();

                    //
                    // Refresh path
                    //
                    if (folderPath != null)
                    {
                        folderPath.UpdateFolderPathView();
                    }
                }
            }

            //
            // Any exceptions during the refresh are caught here - they shouldn't normally happen
            //
            catch (Exception)
            {
                // Errors are only counted; refreshIsRunning is still reset below, so later
                // refreshes are not blocked.
                AnalyticsTracker.CountError(162);
            }

            //
            // Must be reset at the end of the turnaround
            //
            this.refreshIsRunning = false;
        }


        //
        // The actual recursive refresh method
        //
        private void RefreshTreeViewRecursively(CardGroup treeFolder)
        {
            //
            // Determine the opening state of the current folder
            //
            treeFolder.CheckOpenedState(this.cardTree);
            HtmlBridge.OpenTreeFolder(treeFolder.Wrap);

            if (treeFolder.Opened)
            {
                //
                // Iterate through all members of the folder
                //
                int from, step, to;
                // Descending folders are walked from the last member down, so the output order
                // matches the sort without reordering the list. The same walk is repeated in the
                // scroll helpers so their member counts agree with the drawn order.
                if (treeFolder.Rule.Sort == SortOrder.Ascending)
                {
                    from = 0; step = 1; to = treeFolder.Members.Count;
                }
                else
                {
                    from = treeFolder.Members.Count - 1; step = -1; to = -1;
                }
                for (int i = from; i != to; i += step)
                {
                    ACardTreeNode member = treeFolder.Members[i];
                    if (member is CardGroup)
                    {
                        RefreshTreeViewRecursively((CardGroup)member);
                    }
                    else
                    {
                        HtmlBridge.EnsureTreeItem(((CardEntry)member).Wrap);
                        this.selection.NormalizeItemPositionAndSelectionAfterUndo(member.Wrap);
                    }
                }
            }

            //
            // Close the folder then
            //
            HtmlBridge.CloseTreeFolder(treeFolder.Wrap);
        }


        //
        // Remove (normally) end user deleted items from HTML output
        //
        private void PurgeInvalidMembers(CardGroup treeFolder, bool fullUpdate)
        {
            //
            // Iterate through all members of the folder in reverse order (so that indices hold when removing elements)
            //
            for (int i = treeFolder.Members.Count - 1; i >= 0; i--)
            {
                // Runs in reverse so that treeFolder.Remove does not shift members that have not
                // been visited yet.
                bool purge = false;

                //
                // Recursively call folders, member items always
                //
                ACardTreeNode member = treeFolder.Members[i];

                //
                // The element positions are cleared here. They will be restored as they are updated into the document
                //
                member.HtmlLeft = 0;
                member.HtmlTop = 0;
                member.HtmlWidth = 0;
                member.HtmlHeight = 0;

                //
                // Check folder existence, remove folder when empty
                //
                if (member is CardGroup)
                {
                    // Children are purged first, so a folder that loses all its books is itself
                    // purged in the same pass.
                    PurgeInvalidMembers((CardGroup)member, fullUpdate);
                    if (((CardGroup)member).Members.Count == 0)
                    {
                        purge = true;
                    }
                }
                else
                {
                    //
                    // Check book existence, remove book if it is no longer available
                    //
                    if (!((CardEntry)member).IsValid)
                    {
                        purge = true;
                    }
                }

                if (purge)
                {
                    //
                    // Folder is empty
                    //
                    if (!fullUpdate)
                    {
                        HtmlBridge.RemoveElement(member.HtmlElementId.ToString());    //may already be removed
                    }
                    treeFolder.Remove(member);
                }
            }
        }



        //
        // Generate the HTML text block representing a tree folder
        //
        internal string GetHtmlForSubfolder(CardTreeNodeWrap2 treeFolder)
        {
            html.Clear();
            // Folders always get a new element id, unlike items, which keep theirs once assigned.
            treeFolder.HtmlElementId = FolderView2.GetUniqueHtmlId();

            //
            // Create a new element - the folder is not known to be in the DOM tree at this point
            //
            HtmlBridge.AppendHtml(html, "<DIV id=\"{id}\" class=\"{class}\"><DIV class=\"treefolder-header\"><DIV class=\"treefolder-opener\"></DIV><DIV class=\"treefolder-icon\" id=\"{id}icon\">{icon}</DIV><DIV class=\"treefolder-check\"></DIV><DIV class=\"treefolder-title\">{title}</DIV></DIV><DIV class=\"treefolder-canvas\"></DIV></DIV>",
                    "id", treeFolder.HtmlElementId.ToString(),
                    "class", this.GetClassForTreeFolder(treeFolder),
                    "icon", GetIconForProperty(treeFolder.CardGroup.GroupingProperty),
                    "title", WebUtility.HtmlEncode(treeFolder.CardGroup.GroupingProperty == null ? LocalizationService.GetString("lib_btn_gotolibraryview") : treeFolder.FormattedGroupingValue)
                );

            return html.ToString();
        }


        //
        // Collect the class properties for this folder, check opened and selected flags for this folder
        //
        internal string GetClassForTreeFolder(CardTreeNodeWrap2 treeFolder)
        {
            string selected = this.selection.Contains(treeFolder) ? " selected" : "";
            return treeFolder.Opened ? "treefolder folderopened" + selected : "treefolder" + selected;
        }


        //
        // Icon glyph for a grouping property
        //
        internal static string GetIconForProperty(AProperty groupingProperty)
        {
            if (groupingProperty == null)
                return iconRootFolder;

            if (groupingProperty == CategoriesProperty.Definition)
                return iconPropertyCategory;

            if (groupingProperty == AuthorsProperty.Definition)
                return iconPropertyAuthor;

            if (groupingProperty == GenresProperty.Definition)
                return iconPropertyGenre;

            if (groupingProperty == TimeLoadedProperty.Definition)
                return iconPropertyTimeLoaded;

            if (groupingProperty == DatePublishedProperty.Definition)
                return iconPropertyDatePublished;

            if (groupingProperty == TitleProperty.Definition)
                return iconPropertyTitle;

            if (groupingProperty == SeriesProperty.Definition)
                return iconSeriesProperty;

            if (groupingProperty == SeriesNumberProperty.Definition)
                return iconPropertySeriesNumber;

            if (groupingProperty == IsAvailableOffLineProperty.Definition)
                return iconPropertyDeviceCloud;

            return iconPropertyUnknown;
        }


        //
        // Generate the HTML text block representing a tree item
        //
        internal string GetHtmlForTreeItem(CardTreeNodeWrap2 treeItem)
        {
            // Zero means no id has been assigned yet. An existing id is kept so the element stays
            // matched across redraws.
            if (treeItem.HtmlElementId == 0)
            {
                treeItem.HtmlElementId = FolderView2.GetUniqueHtmlId();
            }

            ABookCard book = (ABookCard)treeItem.CardEntry.Card;

            //
            // Create a new element - the book is not known to be in the DOM tree at this point
            //
            html.Clear();
            HtmlBridge.AppendHtml(html, "<DIV id=\"{id}\" class=\"{class}\"><DIV class=\"treeitem-cover\" style='{style}'></DIV><DIV class=\"treeitem-check\"></DIV><DIV class=\"treeitem-author\">{author}</DIV><DIV class=\"treeitem-title\">{title}</DIV></DIV>",
                    "id", treeItem.HtmlElementId.ToString(),
                    "class", this.GetClassForTreeItem(treeItem),
                    "style", this.GetStyleForTreeItem(treeItem),
                    "author", WebUtility.HtmlEncode(book.FirstAuthor),
                    "title", WebUtility.HtmlEncode(book.Title)
                );

            return html.ToString();
        }


        //
        // Collect the class properties for an item, check selected and in offline state flags for this item
        //
        internal string GetClassForTreeItem(CardTreeNodeWrap2 treeItem)
        {
            string cloudStatus = treeItem.CardEntry.Card.CloudStatus;
            // When the library is offline, every cloud status except "sync-cloud-only" is dropped,
            // so stale sync styling is not shown.
            if (!cardTree.Library.IsLibraryConnected && cloudStatus != "sync-cloud-only") cloudStatus = "";

            string selected = this.selection.Contains(treeItem) ? " selected" : "";
            return "treeitem " + cloudStatus + selected;
        }


        //
        // Collect the style properties for an item - typically just the cover page image 
        //
        internal string GetStyleForTreeItem(CardTreeNodeWrap2 treeItem)
        {
            ABookCard book = (ABookCard)treeItem.CardEntry.Card;
            return "background-image: url(\"" + book.BookCoverUrl + "\");";
        }


        //
        // Track changes in the scrollbar or canvas size
        //
        internal void NotifyScroll(string elementId, int mainCanvasScrollLeft, int mainCanvasScrollTop)
        {
            //
            // Revert the Target position when the user interactively scrolled something with the scroll bar,
            // but ignore internal adjustments of the scrollbar that are caused by programmatic updates from this module
            //
            if (mainCanvasScrollTop != this.lastRequestedScrollTop)
            {
                this.currentTargetMember = null;
                this.currentTargetMemberScrollOffset = 0;
                this.lastRequestedScrollTop = 0;

                // The above assignment is in response to scroll events, which is what the provided parameter should
                // be based upon
                this.StoreCurrentTargetMemberWithOffset(this.currentTargetMember, mainCanvasScrollTop);
            }
        }


        //
        // Scroll the first book into view (called at the end of the update cycle)
        //
        private void RestoreFirstVisible()
        {
            //
            // The first visible needs to be calculated at all times because the location can change when the view is sorted,
            // even though the user didn't show up interested in looking this way regarding the first visible.
            //
            // But this search won't make any sense when MoveTo-ing, because it would turn the view over to whatever the user was
            // trying to move a book into a folder previously having been invisible.
            //
            if (this.currentFolder.Opened)
            {
                if (this.currentTargetMember != null)
                {
                    //
                    // Ancestors of the target member are opened during the execution of the update method.
                    // So they need to be updated to be opened when the first visible member is re-calculated,
                    // otherwise we look for the previous member above the when the target is at the top of the window
                    //
                    // Ancestors of visible members need to be "opened" already in the regular update loop
                    // Normal members need to be revert from "old" opened state to closed state, which is not
                    // happening in the normal loop if the item has gone from visible to invisible,
                    // which we include here from now on.
                    //
                    for (CardTreeNodeWrap2 ancestors = this.currentTargetMember; ancestors != null; ancestors = ancestors.ParentFolder)
                    {
                        // Walks up to the root. The outermost closed folder, or the item itself,
                        // becomes the target, since anything inside a closed folder has no
                        // position of its own.
                        if (ancestors.IsItem || !ancestors.Opened)
                        {
                            this.currentTargetMember = ancestors;
                        }
                    }

                    //
                    // Restore scroll as per latest memorized target path in the current opening state, use negatives
                    //
                    int targetOffsetFromFirst = 0;
                    this.GetTargetIndexAndScrollRecursive(this.currentFolder.CardGroup, ref this.currentTargetMember, ref targetOffsetFromFirst, out bool targetMemberReached);

                    //
                    // Scroll target is in a negative position and adjusted with the offset relative to the top position of the member
                    //
                    int scrollTarget = (-targetOffsetFromFirst) - this.currentTargetMemberScrollOffset;

                    HtmlBridge.SetScroll("MainCanvas", false, scrollTarget);
                }
                else
                {
                    // With no remembered target, the view falls back to the stored member count
                    // and scrolls that member to the top.
                    int firstVisible = this.cardTree.FirstVisible;
                    HtmlBridge.ScrollIntoView(this.GetFirstVisibleMemberFromMemberCount(this.currentFolder.CardGroup, ref firstVisible).HtmlElementId.ToString(), "start");
                }
            }
        }


        //
        // Drop members of a tree level until there are 'memberCount' folders or items used up
        //
        private CardTreeNodeWrap2 GetFirstVisibleMemberFromMemberCount(CardGroup treeFolder, ref int membersCount)
        {
            CardTreeNodeWrap2 firstVisibleMember = treeFolder.Wrap;

            if (membersCount > 0)
            {
                //
                // Iterate through all members of the folder
                //
                int from, step, to;
                if (treeFolder.Rule.Sort == SortOrder.Ascending)
                {
                    from = 0; step = 1; to = treeFolder.Members.Count;
                }
                else
                {
                    from = treeFolder.Members.Count - 1; step = -1; to = -1;
                }
                for (int i = from; i != to; i += step)
                {
                    ACardTreeNode member = treeFolder.Members[i];
                    // Every member visited uses up one count, and opened folders add their own
                    // members. A count of 3 therefore lands on the third member in drawn order.
                    membersCount--;
                    firstVisibleMember = member.Wrap;

                    //
                    // Sum only members of opened folders - the FirstVisible card member count
                    // is supposed to be the detected card item count regardless of folder navigation
                    //
                    if (member is CardGroup && ((CardGroup)member).Opened)
                    {
                        firstVisibleMember = GetFirstVisibleMemberFromMemberCount((CardGroup)member, ref membersCount);
                    }
                    if (membersCount <= 0)
                    {
                        break;
                    }
                }
            }
            return firstVisibleMember;
        }



        //
        // Set top folder or item based on scroll position
        //
        internal void StoreCurrentTargetMemberWithOffset(CardTreeNodeWrap2 targetMember, int scrollTop)
        {
            if (this.currentFolder.CardGroup.Opened)
            {
                int unconsumedScrollTop = scrollTop;
                this.cardTree.FirstVisible =
                    this.GetTargetIndexAndScrollRecursive(this.currentFolder.CardGroup, ref targetMember, ref unconsumedScrollTop, out bool targetMemberReached);

                //
                // The scroll position must be between the top and the bottom of the targetMember
                //
                this.currentTargetMember = targetMember;
                // The unconsumed value is negative once the target is reached. Negating it stores
                // how far the scroll sits below the target's top.
                this.currentTargetMemberScrollOffset = -unconsumedScrollTop;
            }
            else
            {
                //
                // When the target is closed, the recursion below returns no targetMember, and the unconsumed remainder of
                // scrollTop has been disregarded. Restoration of the scroll is always from the top here.
                //
                this.cardTree.FirstVisible = 0;
                // The folder being closed means nothing below its header can be visible, so the
                // position resets to the folder itself.
                this.currentTargetMember = this.currentFolder;
                this.currentTargetMemberScrollOffset = 0;
            }
        }


        //
        // Recursive Method
        //
        private int GetTargetIndexAndScrollRecursive(CardGroup treeFolder, ref CardTreeNodeWrap2 targetMember, ref int unconsumedScrollTop, out bool targetMemberReached)
        {
            targetMemberReached = false;
            int firstVisible = 0;

            //
            // Remove height of folder header
            //
            unconsumedScrollTop = unconsumedScrollTop - openedFolderHeaderHeight;

            //
            // Iterate through all members of the folder
            //
            int from, step, to;
            if (treeFolder.Rule.Sort == SortOrder.Ascending)
            {
                from = 0; step = 1; to = treeFolder.Members.Count;
            }
            else
            {
                from = treeFolder.Members.Count - 1; step = -1; to = -1;
            }

            for (int i = from; i != to; i += step)
            {
                //
                // Get member
                //
                CardTreeNodeWrap2 member = treeFolder.Members[i].Wrap;

                //
                // Exit if target member is found
                //
                if (member == targetMember || (targetMember == null && unconsumedScrollTop < 0))
                {
                    targetMemberReached = true;
                    targetMember = member;
                    break;
                }

                firstVisible++;

                //
                // Calc scroll position
                //
                if (member.IsItem)
                {
                    unconsumedScrollTop -= itemHeight;
                }
                else
                {
                    if (!member.Opened)
                    {
                        unconsumedScrollTop -= closedFolderHeight;
                    }
                    else
                    {
                        // Member counts from opened subfolders are added, so FirstVisible counts
                        // the drawn rows of the whole tree, not just this level.
                        firstVisible += this.GetTargetIndexAndScrollRecursive(member.CardGroup, ref targetMember, ref unconsumedScrollTop, out targetMemberReached);
                        if (targetMemberReached)
                        {
                            break;
                        }
                    }
                }
            }

            return firstVisible;
        }
    }
}
