/*
 * Sets up a search over a PdfBook by query, book key and starting bookref, with case and
 * whole-word options. Its quote and next-entry calls return null.
 */
using Windows.Foundation;
using Windows.Storage;

namespace Scriptorium
{
    public sealed class Search
    {
        public Search() { }
        public Search(PdfBook pdfBook, string searchQuery, string bookKey,
            string startingBookref, bool matchCase, bool matchWholeWords) { }

        public string GetQuote(int extension) { return default; }
        public IAsyncOperation<string> MoveToNextEntryAsync() { return default; }
    }
}
