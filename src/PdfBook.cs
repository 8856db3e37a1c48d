/*
 * Declares static character-class tests and a unit-boundary test that checks a string between two
 * neighbouring characters. It also declares an instance async loader that takes a library folder
 * and a book key. Each test returns false and the loader returns null.
 */
using Windows.Foundation;
using Windows.Storage;

namespace Scriptorium
{
    public sealed class PdfBook
    {
        public PdfBook() { }

        public static bool IsAlpha(char c) { return default; }
        public static bool IsControl(char c) { return default; }
        public static bool IsDigit(char c) { return default; }
        public static bool IsPunctuation(char c) { return default; }
        public static bool IsSeparator(char c) { return default; }
        public static bool IsUnitBoundary(string unit, char previousChar, char nextChar) { return default; }
        public static bool IsWhiteSpace(char c) { return default; }

        public IAsyncOperation<bool> LoadPdfBookAsync(StorageFolder libraryFolder, string bookKey) { return default; }
    }
}
