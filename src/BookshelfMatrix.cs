/*
 * Loads a bookshelf layout definition from a JSON file in the app's local data and keeps it in
 * static fields as a process-wide cache keyed by the bookshelf code. LoadAsync parses a two-level
 * array into the jagged Bookshelves array: an outer array of rows, each an array of bookshelf
 * objects with header, canvas and slots entries. The cached definition changes only after a
 * complete parse without exceptions or when an explicit null code is given.
 */
using System;
using System.Collections.Generic;
using Windows.Storage;

namespace Scriptorium
{
    internal class BookshelfMatrix
    {
        /// <summary>
        /// Rows are outer and bookshelf columns inner; BookshelfLayout picks entry [RowCount -
        /// 1][column count - 1].
        /// </summary>
        internal Bookshelf[][] Bookshelves;

        /// <summary>
        /// Code of the cached definition; a repeat LoadAsync with the same code returns true
        /// without reading the file.
        /// </summary>
        internal static string CachedBookshelfCode = null;
        internal static BookshelfMatrix CachedBookshelfDefinition = null;

        internal static async System.Threading.Tasks.Task<bool> LoadAsync(string bookshelfCode)
        {
            // This also matches a null code when nothing is cached, since null equals null.
            if (bookshelfCode == BookshelfMatrix.CachedBookshelfCode)
                return true;
            // A null code clears the cache and still counts as success.
            if (bookshelfCode == null)
            {
                BookshelfMatrix.CachedBookshelfCode = null;
                BookshelfMatrix.CachedBookshelfDefinition = null;
                return true;
            }
            try
            {
                // The path is Bookshelves, then a subfolder named by the code, then
                // BookshelfLayout.json; a missing folder or file throws and is handled by the
                // catch below.
                StorageFolder bookshelfFolder = await ApplicationData.Current.LocalFolder.GetFolderAsync("Bookshelves");
                bookshelfFolder = await bookshelfFolder.GetFolderAsync(bookshelfCode);
                StorageFile bookshelfFile = await bookshelfFolder.GetFileAsync("BookshelfLayout.json");
                string text = await FileIO.ReadTextAsync(bookshelfFile);
                JsonParser parser = new JsonParser(new System.IO.StringReader(text));
                BookshelfMatrix matrix = new BookshelfMatrix();
                // If the text does not start with an array, Bookshelves stays null, but the matrix
                // is still cached and true is returned.
                if (parser.ReadArrayStart())
                {
                    List<Bookshelf[]> rows = new List<Bookshelf[]>();
                    // Each do/while loop reads one element and continues while ReadComma reports a
                    // comma, then reads the closing bracket.
                    do
                    {
                        if (parser.ReadArrayStart())
                        {
                            List<Bookshelf> bookshelves = new List<Bookshelf>();
                            do
                            {
                                if (parser.ReadObjectStart())
                                {
                                    // The bookshelf is added before its keys are read, so one
                                    // whose object lacks a key keeps that member as constructed.
                                    Bookshelf bookshelf = new Bookshelf();
                                    bookshelves.Add(bookshelf);
                                    do
                                    {
                                        string key = parser.ReadKeyName();
                                        switch (key)
                                        {
                                            case "header":
                                                // Header array order: image name, width, height,
                                                // left, top, then two integers that are read and
                                                // discarded.
                                                if (parser.ReadArrayStart())
                                                {
                                                    bookshelf.HeaderImage = parser.ReadString();
                                                    parser.ReadComma();
                                                    bookshelf.HeaderWidth = parser.ReadInt();
                                                    parser.ReadComma();
                                                    bookshelf.HeaderHeight = parser.ReadInt();
                                                    parser.ReadComma();
                                                    bookshelf.HeaderLeft = parser.ReadInt();
                                                    parser.ReadComma();
                                                    bookshelf.HeaderTop = parser.ReadInt();
                                                    parser.ReadComma();
                                                    parser.ReadInt();
                                                    parser.ReadComma();
                                                    parser.ReadInt();
                                                    parser.ReadArrayEnd();
                                                }
                                                break;
                                            case "canvas":
                                                if (parser.ReadArrayStart())
                                                {
                                                    // Canvas array order: image name, width, height, in
                                                    // the definition units that BookshelfLayout scales.
                                                    bookshelf.CanvasImage = parser.ReadString();
                                                    parser.ReadComma();
                                                    bookshelf.CanvasWidth = parser.ReadInt();
                                                    parser.ReadComma();
                                                    bookshelf.CanvasHeight = parser.ReadInt();
                                                    parser.ReadArrayEnd();
                                                }
                                                break;
                                            case "slots":
                                                if (parser.ReadArrayStart())
                                                {
                                                    List<SRectangle> slots = new List<SRectangle>();
                                                    do
                                                    {
                                                        // Each slot is a four-integer array in the order
                                                        // left, top, width, height, in the same units as the
                                                        // canvas.
                                                        parser.ReadArrayStart();
                                                        int left = parser.ReadInt(); // x
                                                        parser.ReadComma();
                                                        int top = parser.ReadInt(); // y
                                                        parser.ReadComma();
                                                        int width = parser.ReadInt();
                                                        parser.ReadComma();
                                                        int height = parser.ReadInt();
                                                        parser.ReadArrayEnd();
                                                        slots.Add(new SRectangle(left, top, width, height));
                                                    }
                                                    while (parser.ReadComma());
                                                    parser.ReadArrayEnd();
                                                    bookshelf.Slots = slots.ToArray();
                                                }
                                                break;
                                            default:
                                                // The value of an unknown key is read and skipped so
                                                // parsing can go on with the next key.
                                                parser.ReadValue();
                                                break;
                                        }
                                    }
                                    while (parser.ReadComma());
                                    parser.ReadObjectEnd();
                                }
                            }
                            while (parser.ReadComma());
                            parser.ReadArrayEnd();
                            // Each row keeps as many bookshelves as its array held, so rows can
                            // differ in length.
                            rows.Add(bookshelves.ToArray());
                        }
                    }
                    while (parser.ReadComma());
                    parser.ReadArrayEnd();
                    matrix.Bookshelves = rows.ToArray();
                }
                // The cache is replaced only after the whole file has been parsed without
                // throwing.
                BookshelfMatrix.CachedBookshelfCode = bookshelfCode;
                BookshelfMatrix.CachedBookshelfDefinition = matrix;
            }
            catch (Exception)
            {
                // Any exception from storage access or parsing returns false; the cache
                // assignments above were skipped, so the previous code and definition stay cached.
                return false;
            }
            return true;
        }
    }
}
