/*
 * Provides a static async loader taking a library folder, a book key and a table of contents
 * string; it returns null.
 */
using Windows.Foundation;
using Windows.Storage;

namespace Scriptorium
{
    public sealed class Ncx
    {
        public Ncx() { }
        
        public static IAsyncOperation<string> LoadNcxAsync(StorageFolder libraryFolder, string bookKey, string tableOfContents) { return default;  }
    }
}
