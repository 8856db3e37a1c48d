/*
 * Renders an OPDS catalog feed into page elements through HtmlBridge and handles clicks on its
 * entries and on the per-format buttons in the entry detail pane. InitializeView stores the
 * folders and book tree in static fields, builds the entry list and clears the selection.
 * ClickOnEntry either opens a sub-feed or selects an entry, whose detail pane gets a copy, load
 * and state button for each free acquisition link with a recognised format. ClickOnLoad and
 * LoadBook_DownloadFromLibrary record running downloads in static maps keyed by link href, and
 * their continuations move failed hrefs into loadingFailures. UpdateCurrentOpdsEntryDetails
 * re-reads these maps to refresh the selected entry's buttons, and InitializeView has to run first
 * because the other methods read the bookTree it sets.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Foundation;
using Windows.System;
using Windows.Web.Http;
using Windows.Web.Http.Headers;

namespace Scriptorium
{
    /// <summary>
    /// All state is static, so one feed view is shown at a time. The in-progress and failure
    /// records are not reset by InitializeView, so a reopened feed still shows a download that is
    /// running.
    /// </summary>
    public sealed class OpdsViewPresenter: IOpdsViewClass
    {
        /// <summary>
        /// Held only by UpdateCurrentOpdsEntryDetails. The dictionaries are changed without it, by
        /// continuations scheduled on the synchronization context captured when each download
        /// starts.
        /// </summary>
        static object updateLock = new Object();

        /// <summary>
        /// Catalog downloads keyed by link href; the stored operation lets ClickOnState cancel a
        /// running one.
        /// </summary>
        static Dictionary<string, IAsyncOperation<string>> loadFromOpdsInProgress = new Dictionary<string, IAsyncOperation<string>>();
        /// <summary>
        /// Library downloads keyed by the same href. Only whether a key is present affects the
        /// buttons.
        /// </summary>
        static Dictionary<string, Task<bool>> loadFromLibraryInProgress = new Dictionary<string, Task<bool>>();
        /// <summary>
        /// Hrefs whose last load failed. An href is removed only when a later catalog download
        /// returns a message not starting with "library_".
        /// </summary>
        static HashSet<string> loadingFailures = new HashSet<string>();

        /// <summary>
        /// cssLoad and cssState also serve as id prefixes: "load" or "state" plus a format prefix
        /// must match the ids written in AppendLoadingButtonsAsHtml.
        /// </summary>
        const string cssSelected = "selected", cssHidden = "hidden", cssLoad = "load", cssState = "state", cssHorizontalGrid = "horizontalgrid";
        const string idPageTitle = "pagetitle", idOpdsView = "opdsview";
        /// <summary>
        /// Entry element ids are idPrefixOpdsEntry plus the zero-based entry index, e.g.
        /// "opdsentry3". ClickOnEntry parses the index back out of that form.
        /// </summary>
        const string idPrefixOpdsEntry = "opdsentry", idOpdsEntryDetail = "feedentrydetail", idOpdsEntryList = "feedentrylist";

        static StorageFolder libraryFolder;
        static StorageFolder cacheFolder;
        static CardTree2 bookTree;
        static OpdsFeed2 currentOpdsFeed;
        /// <summary>
        /// The entry shown in the detail pane, or null when nothing is selected;
        /// UpdateCurrentOpdsEntryDetails does nothing while it is null.
        /// </summary>
        static OpdsEntry currentOpdsEntry;           
        /// <summary>
        /// Id of the highlighted list element, kept in step with currentOpdsEntry by
        /// SelectOpdsEntry.
        /// </summary>
        static string selectedOpdsEntryElementId;

        public static void InitializeView(in Window window, in OpdsFeed2 opdsFeed, in StorageFolder libraryFolder, in StorageFolder cacheFolder, in CardTree2 bookTree) {
            OpdsViewPresenter.libraryFolder = libraryFolder;
            OpdsViewPresenter.cacheFolder = cacheFolder;
            OpdsViewPresenter.bookTree = bookTree;

            AnalyticsTracker.CountOpdsView();

            AppBar2.Current.SetupCommandsForView(AppBar2.strOpdsView);
            // The add and edit source commands are enabled only for the feed with exactly this URL
            // and only when the window is not snapped; in every other case they are hidden.
            if (opdsFeed.Url == "bbr://opdssourcesregistry/" && window.ViewState != ViewState.Snapped) {
                AppBar2.Current.EnableCommands(true, "cmdAddNewOpdsSource", "cmdEditOpdsSourceList");
            }
            else {
                AppBar2.Current.HideCommands(true, "cmdAddNewOpdsSource", "cmdEditOpdsSourceList");
            }

            // The title is HTML-encoded so markup in a feed title shows as text.
            HtmlBridge.InsertAdjacentHtml(idPageTitle, "innerHtml", System.Net.WebUtility.HtmlEncode(opdsFeed.Title));
            // Feeds with acquisition items show the detail pane beside a vertical list. Other
            // feeds hide the pane and lay the entries out as a horizontal grid.
            if (opdsFeed.HasAcquisitionItems) {
                HtmlBridge.SetStyleProperty(idOpdsEntryDetail, "display", "block");
                HtmlBridge.RemoveClass(idOpdsEntryList, cssHorizontalGrid);
                HtmlBridge.AddClass(idOpdsView, "aquisitionfeed");
            }
            else {
                HtmlBridge.SetStyleProperty(idOpdsEntryDetail, "display", "none");
                HtmlBridge.AddClass(idOpdsEntryList, cssHorizontalGrid);
            }

            string html = GetOpdsEntryListAsHtml(opdsFeed);
            HtmlBridge.InsertAdjacentHtml(idOpdsEntryList, "innerHtml", html.ToString());
            // The selection is cleared because entry indices from an earlier feed would not match
            // this list. The feed is kept so LoadBook_ImportNewCopy, which receives only indices,
            // can find the entry again.
            currentOpdsFeed = opdsFeed;
            selectedOpdsEntryElementId = null;
            currentOpdsEntry = null;

            HtmlBridge.Focus(idOpdsEntryList);
        }

        /// <summary>
        /// Builds one block per entry with an id carrying its index. Title and author are passed
        /// HTML-encoded, while ContentHtml and ThumbnailUrl are passed unchanged.
        /// </summary>
        static string GetOpdsEntryListAsHtml(OpdsFeed2 opdsFeed) {
            StringBuilder html = new StringBuilder();

            for (int i = 0; i < opdsFeed.Entries.Count; i++) {
                OpdsEntry entry = opdsFeed.Entries[i];

                HtmlBridge.AppendHtml(html, 
                    "<div class=\"feedentry\" id=\"{id}\">" +
                    "    <img class=\"feedentry-image\" src=\"{src}\" alt=\"{title}\" />" +
                    "    <div class=\"feedentry-info\">" +
                    "        <div class=\"feedentry-title win-type-base win-type-ellipsis\">{title}</div>" +
                    "        <h6 class=\"feedentry-subtitle win-h6 win-type-ellipsis\">{authorName}</h6>" +
                    "        <h4 class=\"feedentry-description win-h4\">{contentHtml}</h4>" +
                    "    </div>" +
                    "</div>",
                    "id", $"{idPrefixOpdsEntry}{i}", "opdsEntryIndex", i.ToString(), "src", entry.ThumbnailUrl, "title", System.Net.WebUtility.HtmlEncode(entry.Title), "authorName", System.Net.WebUtility.HtmlEncode(entry.AuthorName), "contentHtml", entry.ContentHtml);
            }
            return html.ToString();
        }

        /// <summary>
        /// Builds the detail pane: a header, a command area filled by AppendLoadingButtonsAsHtml,
        /// then the entry's content and summary.
        /// </summary>
        static string GetOpdsEntryDetailAsHtml(OpdsFeed2 opdsFeed, int opdsEntryIndex) {
            OpdsEntry opdsEntry = opdsFeed.Entries[opdsEntryIndex];
            StringBuilder html = new StringBuilder();

            HtmlBridge.AppendHtml(html, 
                "<header class=\"header\"><div class=\"text\">" +
                "<h2 class=\"feedentrydetail-title win-type-ellipsis\">{title}</h2>" +
                "<h4 class=\"feedentrydetail-subtitle\">{authorName}</h4></div>" +
                "<img class=\"feedentrydetail-image\" src=\"{imageUrl}\" alt=\"{title}\" />" +
                "</header>" +
                "<div class=\"feedentrydetail-commands\">",
                "title", System.Net.WebUtility.HtmlEncode(opdsEntry.Title), "authorName", System.Net.WebUtility.HtmlEncode(opdsEntry.AuthorName), "imageUrl", opdsEntry.ImageUrl);

            // The commands div opened by the template above is closed by the next template, so the
            // buttons end up inside it.
            AppendLoadingButtonsAsHtml(html, opdsEntry, opdsEntryIndex);

            HtmlBridge.AppendHtml(html,
                "</div>"
                + "<div class=\"feedentrydetail-content\">{contentHTML}</div>"
                + "<div class=\"feedentrydetail-content\">{summary}</div>",
                "contentHTML", opdsEntry.ContentHtml, "summary", opdsEntry.Summary);
            return html.ToString();
        }

        /// <summary>
        /// A link counts as busy while either a catalog download or a library download is recorded
        /// for its href.
        /// </summary>
        static bool IsBookLoadingInProgress(string href) {
            return loadFromOpdsInProgress.ContainsKey(href) || loadFromLibraryInProgress.ContainsKey(href);
        }

        /// <summary>
        /// Each button carries entryIndex and linkIndex attributes, which ClickOnDetail gets back
        /// as strings to find the link again. Links whose mimetype GetBookFormatNames does not
        /// recognise get no buttons.
        /// </summary>
        static void AppendLoadingButtonsAsHtml(StringBuilder html, OpdsEntry opdsEntry, int opdsEntryIndex) {
            bool isFree = false;
            for (int j = 0; j < opdsEntry.FreeAcquisitionLinks.Count; j++) {
                OpdsLink opdsLink = opdsEntry.FreeAcquisitionLinks[j];
                if (OpdsLink.GetBookFormatNames(opdsLink.Mimetype, out string formatPrefix, out string resLoadBookName)) {
                    isFree = true;
                    string idLoad = "id=\"load" + formatPrefix + "\" class=\"load " + formatPrefix + "\" entryIndex=\"" + opdsEntryIndex + "\" linkIndex=\"" + j + "\"";
                    string idState = "id=\"state" + formatPrefix + "\" class=\"state " + formatPrefix + "\" entryIndex=\"" + opdsEntryIndex + "\" linkIndex=\"" + j + "\"";
                    string idStateHidden = "id=\"state" + formatPrefix + "\" class=\"state " + formatPrefix + " hidden" + "\" entryIndex=\"" + opdsEntryIndex + "\" linkIndex=\"" + j + "\"";
                    string copyWidget = "<button id=\"copywidget" + formatPrefix + "\" class=\"copywidget " + formatPrefix + "\" entryIndex=\"" + opdsEntryIndex + "\" linkIndex=\"" + j + "\">" + "\uE16F" + "</button>";
                    // A book already in the library is found by matching its source URL against
                    // the link href.
                    ABookCard existingBook = (ABookCard)bookTree.GetDataItemByPropertyValue(SourceUrlProperty.Definition, opdsLink.Href);

                    // The checks run in this order, so a link that is both loading and listed as
                    // failed shows as loading. UpdateCurrentOpdsEntryDetails repeats the same
                    // order, and the two must be changed together.
                    if (IsBookLoadingInProgress(opdsLink.Href)) {
                        HtmlBridge.AppendHtml(html, copyWidget + 
                            "<button {idLoad} disabled=\"disabled\">{loadBook}</button><button {idState}>{{catalogview_btn_loading}}</button>",
                            "idLoad", idLoad, "idState", idState, 
                            "loadBook", LocalizationService.GetString(resLoadBookName));
                    }
                    else if (loadingFailures.Contains(opdsLink.Href)) {
                        HtmlBridge.AppendHtml(html, copyWidget +
                            "<button {idLoad}>{loadBook}</button><button {idState} disabled=\"disabled\">{{catalogview_btn_loadfailed}}</button>",
                            "idLoad", idLoad, "idState", idState, 
                            "loadBook", LocalizationService.GetString(resLoadBookName));
                    }
                    else if (existingBook != null) {
                        // A loaded book's state text tells whether the copy is available offline
                        // or only in the cloud.
                        String bookInCloudOrLocal = LocalizationService.GetString(
                            existingBook.IsAvailableOffLine ? "catalogview_btn_loaded" : "catalogview_btn_loaded_inCloud");
                        HtmlBridge.AppendHtml(html, copyWidget + 
                            "<button {idLoad} disabled=\"disabled\">{loadBook}</button><button {idState}>{bookIsLoaded}</button>",
                            "idLoad", idLoad, "idState", idState, 
                            "loadBook", LocalizationService.GetString(resLoadBookName), "bookIsLoaded", bookInCloudOrLocal);
                    }
                    else {
                        // Not yet loaded: the load button is enabled and the state button is
                        // written hidden and empty, so UpdateCurrentOpdsEntryDetails can fill it
                        // and show it later.
                        HtmlBridge.AppendHtml(html, copyWidget + 
                            "<button {idLoad}>{loadBook}</button><button {idStateHidden}></button>",
                            "idLoad", idLoad, "idStateHidden", idStateHidden, "loadBook", LocalizationService.GetString(resLoadBookName));
                    }
                }
            }
            // When no link had a recognised format, a single disabled button is shown in place of
            // the others.
            if (!isFree) {
                HtmlBridge.AppendHtml(html, "<button class=\"load none\" disabled=\"disabled\">{{catalogview_btn_isnotfree}}</button>");
            }
        }

        /// <summary>
        /// The indices come from button attributes. The method returns without copying when either
        /// index is past the end of its list.
        /// </summary>
        public static void CopyHrefToClipboard(in OpdsFeed2 opdsFeed, in int opdsEntryIndex, in int opdsLinkIndex) {
            if (opdsEntryIndex >= opdsFeed.Entries.Count || opdsLinkIndex >= opdsFeed.Entries[opdsEntryIndex].FreeAcquisitionLinks.Count)
                return;
            OpdsLink opdsLink = opdsFeed.Entries[opdsEntryIndex].FreeAcquisitionLinks[opdsLinkIndex];
            ClipboardHelper.CopyToClipboard(opdsLink.Href, null);
            HtmlBridge.ShowOkMessage("catalogview_relatedLink", opdsLink.Href);
        }

        /// <summary>
        /// Updates the selected entry's existing buttons in place, by the ids "load"+prefix and
        /// "state"+prefix, instead of rebuilding the pane. It is called after every change to the
        /// in-progress maps or to loadingFailures.
        /// </summary>
        static void UpdateCurrentOpdsEntryDetails() {
            lock (updateLock) {
                // The field is read once, so the loop works on a single entry even if the
                // selection changes meanwhile.
                OpdsEntry opdsEntry = currentOpdsEntry;
                if (opdsEntry != null) {
                    for (int j = 0; j < opdsEntry.FreeAcquisitionLinks.Count; j++) {
                        OpdsLink opdsLink = opdsEntry.FreeAcquisitionLinks[j];
                        if (OpdsLink.GetBookFormatNames(opdsLink.Mimetype, out string formatPrefix, out _)) {
                            ABookCard existingBook = (ABookCard)bookTree.GetDataItemByPropertyValue(SourceUrlProperty.Definition, opdsLink.Href);

                            if (IsBookLoadingInProgress(opdsLink.Href)) {
                                HtmlBridge.SetAttribute(cssLoad + formatPrefix, "disabled", "disabled");
                                HtmlBridge.RemoveClass(cssState + formatPrefix, cssHidden);
                                HtmlBridge.RemoveAttribute(cssState + formatPrefix, "disabled");
                                HtmlBridge.InsertAdjacentHtml(cssState + formatPrefix, "innerHtml", LocalizationService.GetString("catalogview_btn_loading"));
                            }
                            else if (loadingFailures.Contains(opdsLink.Href)) {
                                HtmlBridge.RemoveAttribute(cssLoad + formatPrefix, "disabled");
                                HtmlBridge.SetAttribute(cssState + formatPrefix, "disabled", "disabled");
                                HtmlBridge.RemoveClass(cssState + formatPrefix, cssHidden);
                                HtmlBridge.InsertAdjacentHtml(cssState + formatPrefix, "innerHtml", LocalizationService.GetString("catalogview_btn_loadfailed"));
                            }
                            else if (existingBook != null) {
                                String bookInCloudOrLocal = LocalizationService.GetString(
                                    existingBook.IsAvailableOffLine ? "catalogview_btn_loaded" : "catalogview_btn_loaded_inCloud");
                                HtmlBridge.SetAttribute(cssLoad + formatPrefix, "disabled", "disabled");
                                HtmlBridge.RemoveAttribute(cssState + formatPrefix, "disabled");
                                HtmlBridge.RemoveClass(cssState + formatPrefix, cssHidden);
                                HtmlBridge.InsertAdjacentHtml(cssState + formatPrefix, "innerHtml", bookInCloudOrLocal);
                            }
                            else {
                                // Idle state: load is enabled again and the state button is
                                // hidden, with its old text left in place but not visible.
                                HtmlBridge.RemoveAttribute(cssLoad + formatPrefix, "disabled");
                                HtmlBridge.AddClass(cssState + formatPrefix, cssHidden);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Toggles the selection. Clicking the selected entry again clears it and empties the pane;
        /// clicking another entry moves the highlight. Example: "opdsentry2" is selected and index
        /// 2 is clicked, the ids match, both fields become null and the pane is set to "".
        /// </summary>
        static void SelectOpdsEntry(OpdsFeed2 opdsFeed, int opdsEntryIndex) {
            // The old highlight is removed in both cases and added back below only when a new
            // entry is chosen.
            if (selectedOpdsEntryElementId != null)
                HtmlBridge.RemoveClass(selectedOpdsEntryElementId, cssSelected);
            string entryElementId = idPrefixOpdsEntry + opdsEntryIndex;
            if (selectedOpdsEntryElementId != entryElementId) {
                selectedOpdsEntryElementId = entryElementId;
                currentOpdsEntry = opdsFeed.Entries[opdsEntryIndex];
                HtmlBridge.AddClass(selectedOpdsEntryElementId, cssSelected);
            }
            else {
                selectedOpdsEntryElementId = null;
                currentOpdsEntry = null;
            }

            string html = (selectedOpdsEntryElementId == null) ? "" : GetOpdsEntryDetailAsHtml(opdsFeed, opdsEntryIndex);
            HtmlBridge.InsertAdjacentHtml(idOpdsEntryDetail, "innerHtml", html);
        }

        public static void ClickOnEntry(in OpdsFeed2 opdsFeed, in string entryId) {
            // Ids without the prefix are ignored. Example: "opdsentry12" becomes Substring(9) =
            // "12", which is index 12.
            if (entryId.StartsWith(idPrefixOpdsEntry)) {
                int opdsEntryIndex = int.Parse(entryId.Substring(idPrefixOpdsEntry.Length));
                OpdsEntry opdsEntry = opdsFeed.Entries[opdsEntryIndex];
                OpdsLink opdsLink = opdsEntry.GetMainNavigationLink();

                // A navigation entry opens its target as a new feed view, and nothing happens when
                // the link points to the current feed. Acquisition entries, and entries without a
                // navigation link, are selected instead.
                if (opdsLink != null && !opdsEntry.IsAcquisitionEntry) {
                    if (opdsLink.Href != opdsFeed.Url)
                        HtmlBridge.Navigate(OpdsFeed2.OpdsViewPage, "{ \"feedUrl\": \"" + opdsLink.Href + "\" }", true);
                }
                else
                    SelectOpdsEntry(opdsFeed, opdsEntryIndex);
            }
        }

        /// <summary>
        /// Dispatches on the button id prefix. int.Parse throws when an index attribute is not
        /// numeric.
        /// </summary>
        public static void ClickOnDetail(in OpdsFeed2 opdsFeed, in string buttonId, in string entryIndexString, in string linkIndexString) {
            if (buttonId.StartsWith(cssLoad))
                ClickOnLoad(opdsFeed, int.Parse(entryIndexString), int.Parse(linkIndexString));
            else if (buttonId.StartsWith(cssState))
                ClickOnState(opdsFeed, int.Parse(entryIndexString), int.Parse(linkIndexString));
            else if (buttonId.StartsWith("copywidget"))
                CopyHrefToClipboard(opdsFeed, int.Parse(entryIndexString), int.Parse(linkIndexString));
        }

        static void ClickOnLoad(OpdsFeed2 opdsFeed, int opdsEntryIndex, int opdsLinkIndex) {
            if (opdsEntryIndex >= opdsFeed.Entries.Count || opdsLinkIndex >= opdsFeed.Entries[opdsEntryIndex].FreeAcquisitionLinks.Count)
                return;

            OpdsEntry opdsEntry = opdsFeed.Entries[opdsEntryIndex];
            OpdsLink opdsLink = opdsEntry.FreeAcquisitionLinks[opdsLinkIndex];

            // A second click while the same href is loading is ignored.
            if (IsBookLoadingInProgress(opdsLink.Href))
                return;

            IAsyncOperation<string> task;

            OpdsLink.GetBookFormatNames(opdsLink.Mimetype, out string strFormat, out _);
            AnalyticsTracker.CountAddBookFromOpds(strFormat);

            // The operation is recorded before the refresh, so the state button shows loading at
            // once.
            task = CardTree2.DownloadBookAsync(opdsLink.Href, null, opdsEntry.ExternalCoverUrl, bookTree, libraryFolder, cacheFolder);
            loadFromOpdsInProgress[opdsLink.Href] = task;
            UpdateCurrentOpdsEntryDetails();

            // The continuation runs on the synchronization context captured here. A message not
            // starting with "library_" counts as success and clears an earlier failure; every
            // "library_" message marks the href failed.
            task.AsTask().ContinueWith(result => {
                // ClickOnState may have removed this key already after a cancel; Dictionary.Remove
                // just returns false in that case.
                loadFromOpdsInProgress.Remove(opdsLink.Href);
                string msg = result.Result;
                if (!msg.StartsWith("library_"))
                    loadingFailures.Remove(opdsLink.Href);
                else if (msg == "library_responseIsHtml") {
                    loadingFailures.Add(opdsLink.Href);
                    HtmlBridge.ShowDialog(msg, opdsLink.Href, false,
                              "btn_yes", "OpdsView", "loadBook_ResponseIsHtml_Yes", opdsLink.Href,
                              "btn_no", null, null, null);
                }
                else if (msg == "library_loadCancelled" || msg == "library_bookIsEncrypted" || msg == "library_unknownFormat" || msg == "library_unspecifiedError") {
                    loadingFailures.Add(opdsLink.Href);
                    HtmlBridge.ShowOkMessage(msg, opdsLink.Href);
                }
                else {
                    loadingFailures.Add(opdsLink.Href);
                    msg = "library_unspecifiedError";
                    HtmlBridge.ShowOkMessage(msg, opdsLink.Href);
                }
                UpdateCurrentOpdsEntryDetails();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// The state button's action depends on what is recorded for the link: cancel a catalog
        /// download, stop tracking a library download, or act on the book already in the library.
        /// </summary>
        static void ClickOnState(OpdsFeed2 opdsFeed, int opdsEntryIndex, int opdsLinkIndex) {
            if (opdsEntryIndex >= opdsFeed.Entries.Count || opdsLinkIndex >= opdsFeed.Entries[opdsEntryIndex].FreeAcquisitionLinks.Count)
                return;

            OpdsEntry opdsEntry = opdsFeed.Entries[opdsEntryIndex];
            OpdsLink opdsLink = opdsEntry.FreeAcquisitionLinks[opdsLinkIndex];

            OpdsLink.GetBookFormatNames(opdsLink.Mimetype, out string strFormat, out _);
            AnalyticsTracker.CountAddBookFromOpds(strFormat);

            ABookCard existingBook = (ABookCard)bookTree.GetDataItemByPropertyValue(SourceUrlProperty.Definition, opdsLink.Href);

            if (loadFromOpdsInProgress.TryGetValue(opdsLink.Href, out IAsyncOperation<string> task)) {
                // The key is removed right after the cancel, so the refresh puts the buttons back
                // without waiting for the continuation.
                task.Cancel();
                loadFromOpdsInProgress.Remove(opdsLink.Href);
                UpdateCurrentOpdsEntryDetails();
            }
            else if (loadFromLibraryInProgress.TryGetValue(opdsLink.Href, out var task2)) {
                // Only the record is dropped. The library task keeps running, and its continuation
                // still removes the key and may mark a failure.
                loadFromLibraryInProgress.Remove(opdsLink.Href);
                UpdateCurrentOpdsEntryDetails();
            }
            else if (existingBook != null) {
                // An offline copy opens for reading. A cloud-only copy gets a dialog offering a
                // library download, keyed by href, or a new import, keyed as "entry.link" such as
                // "3.1".
                if (existingBook.IsAvailableOffLine)
                    bookTree.CardDeck.MruList.StartReadingBook(existingBook.Key);
                else
                    HtmlBridge.ShowDialog("lib_msg_downloadOptions", null, true,
                              "bi_btn_downloadFromLibrary", "OpdsView", "loadBook_DownloadFromLibrary", opdsLink.Href,
                              "lib_btn_importNewCopy", "OpdsView", "loadBook_ImportNewCopy", opdsEntryIndex + "." + opdsLinkIndex);
            }
        }

       /// <summary>
       /// Opens the href with the system launcher and does not await the result. Exceptions thrown
       /// before the launch starts, such as a UriFormatException for a malformed href, are counted
       /// instead of passed on.
       /// </summary>
       public static void LoadBook_ResponseIsHtml_Yes(in string bookHref) {
            try {
                Launcher.LaunchUriAsync(new Uri(bookHref)).Forget();
            }
            catch (Exception) {
                AnalyticsTracker.CountError(9);
            }
        }

        /// <summary>
        /// Acts only for a book that is in the tree but not available offline. Success is judged
        /// afterwards by IsAvailableOffLine, not by the task's bool result.
        /// </summary>
        public static void LoadBook_DownloadFromLibrary(string bookHref) {
            ABookCard existingBook = (ABookCard)bookTree.GetDataItemByPropertyValue(SourceUrlProperty.Definition, bookHref);

            if (existingBook != null && !existingBook.IsAvailableOffLine) {
                String[] bookKeys = { existingBook.Key };
                Task<bool> task;
                task = bookTree.Library.DownloadFromLibraryAsync(bookKeys);
                loadFromLibraryInProgress[bookHref] = task;
                task.ContinueWith(success => {
                    if (!existingBook.IsAvailableOffLine)
                        loadingFailures.Add(bookHref);
                    loadFromLibraryInProgress.Remove(bookHref);
                    UpdateCurrentOpdsEntryDetails();
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        public static void LoadBook_ImportNewCopy(in string opdsEntryAndOpdsLinkIndices) {
            // Expects "entry.link" as built in ClickOnState: "3.1" gives entry 3 and link 1. The
            // index pair is run through ClickOnLoad on the stored feed, which starts a new catalog
            // download even though a copy exists.
            string[] splitInt = opdsEntryAndOpdsLinkIndices.Split('.');
            int opdsEntryIndex = int.Parse(splitInt[0]), opdsLinkIndex = int.Parse(splitInt[1]);
            ClickOnLoad(currentOpdsFeed, opdsEntryIndex, opdsLinkIndex);
        }
    }
}
