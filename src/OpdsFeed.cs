/*
 * Exposes static page and registry address strings, which are read-only and have no initializers.
 * It also exposes a static async feed loader, taking a library folder and a source URL, that
 * returns null.
 */
using Windows.Foundation;
using Windows.Storage;

namespace Scriptorium
{
    public sealed class OpdsFeed
    {
        public static string OpdsRegistryViewPage { get; }
        public static string OpdsSourcesRegistryUri { get; }
        public static string OpdsSourceViewPage { get; }
        public static string OpdsViewPage { get; }
        public static string ReadingviewPage { get; }

        public static IAsyncOperation<OpdsFeed> LoadFeedAsync(StorageFolder libraryFolder, string sourceUrl) { return default; }
    }
}
