/*
 * Gathers static handlers for an OPDS feed view. InitializeView receives the window, the feed,
 * library and cache folders and a CardTree. The other handlers cover entry and detail clicks,
 * copying a link href and loading a book. The bodies are empty.
 */
using Windows.Foundation;
using Windows.Storage;
using Windows.UI.Popups;

namespace Scriptorium
{
    public sealed class OpdsView
    {
        public OpdsView() { }

        public static void ClickOnDetail(OpdsFeed opdsFeed, string buttonId, string entryIndexString, string linkIndexString) { }
        public static void ClickOnEntry(OpdsFeed opdsFeed, string entryId) { }
        public static void CopyHrefToClipboard(OpdsFeed opdsFeed, int opdsEntryIndex, int opdsLinkIndex) { }
        public static void InitializeView(Window window, OpdsFeed opdsFeed, StorageFolder libraryFolder,
            StorageFolder cacheFolder, CardTree bookTree) { }
        public static void LoadBook_DownloadFromLibrary(string bookHref) { }
        /// <summary>
        /// Here the entry and link indices come packed in one string, while CopyHrefToClipboard
        /// takes them as two ints.
        /// </summary>
        public static void LoadBook_ImportNewCopy(string opdsEntryAndOpdsLinkIndices) { }
        public static void LoadBook_ResponseIsHtml_Yes(string bookHref) { }
    }
}
