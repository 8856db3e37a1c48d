/*
 * Stores per-book layout data in BookLayout.json inside the book folder: a hasOriginalStyle flag,
 * character counts, section names and a table of contents string. LoadAsync reads the file through
 * the private Read, and SaveAsync serializes through the private Write into the same nested
 * sectionMeasures object, so the two must stay in step. Both report failures by counting an error
 * with AnalyticsTracker and returning a fallback value instead of throwing.
 */
using System;
using System.Threading.Tasks;
using Windows.Storage;

namespace Scriptorium
{
    // Contains meta information that has nothing to do with the text files of a book itself. It introduces sections so that the app can count characters 
    // per some bigger unit than chapters and determine when to enable the user to make highlights. It also counts characters so that the app can display 
    // reading progress in percent.
    internal class BookLayout
    {
        private bool hasOriginalStyle;
        private int[] characterCounts;
        private string[] sections;
        private string tableOfContents;

        private BookLayout() { }

        /// <summary>
        /// Returns null on any failure, such as a missing file or malformed JSON, after counting
        /// the error. Callers must check for null.
        /// </summary>
        internal static async Task<BookLayout> LoadAsync(StorageFolder bookFolder)
        {
            try
            {
                StorageFile file = await bookFolder.GetFileAsync("BookLayout.json");
                string jsonValue = await FileIO.ReadTextAsync(file);
                JsonParser json = (new JsonParser(new System.IO.StringReader(jsonValue)));
                var bookLayout = new BookLayout();
                bookLayout.Read(json);
                
                return bookLayout;
            }
            catch (Exception) { AnalyticsTracker.CountError(41); return null; }
        }

        /// <summary>
        /// Returns the length of the saved JSON text in characters. It returns 0, after counting an
        /// error, if serialization or writing fails.
        /// </summary>
        internal async Task<int> SaveAsync(StorageFolder bookFolder)
        {
            try
            {
                var sw = new System.IO.StringWriter();
                var json = new JsonWriter(sw);
                this.Write(json);
                string value = sw.ToString();
                await BookFileHelper.CreateFileByPathAsync(bookFolder, "BookLayout.json", value);
                return value.Length;
            }
            catch (Exception) { AnalyticsTracker.CountError(42); return 0; }
        }

        /// <summary>
        /// Expects an outer object whose sectionMeasures member holds the four known properties.
        /// Any other key at either level is skipped with ReadValue, so extra data does not stop the
        /// read. Properties missing from the file keep their default values.
        /// </summary>
        private void Read(JsonParser json)
        {
            if (json.ReadObjectStart())
            {
                do
                {
                    string propName = json.ReadKeyName();
                    switch (propName)
                    {
                        case "sectionMeasures":
                            if (json.ReadObjectStart())
                            {
                                do
                                {
                                    propName = json.ReadKeyName();
                                    switch (propName)
                                    {
                                        case "hasOriginalStyle": hasOriginalStyle = json.ReadBool(); break;
                                        case "characterCounts": characterCounts = json.ReadIntArray(); break;
                                        case "sections": sections = json.ReadStringArray(); break;
                                        case "tableOfContents": tableOfContents = json.ReadString(); break;
                                        default: json.ReadValue(); break;
                                    }
                                }
                                while (json.ReadComma());
                            }
                            // Closes the sectionMeasures object and is called whether or not
                            // ReadObjectStart found one.
                            json.ReadObjectEnd();
                            break;

                        default: json.ReadValue(); break;
                    }
                }
                while (json.ReadComma());
            }
            json.ReadObjectEnd();
        }

        /// <summary>
        /// Writes every field, including fields that were never read, in the same nesting that Read
        /// expects.
        /// </summary>
        private void Write(JsonWriter json)
        {
            json.WriteObjectStart();
            json.WriteKey("sectionMeasures");
            json.WriteObjectStart();
            json.WriteBoolValue("hasOriginalStyle", hasOriginalStyle);
            json.WriteIntArray("characterCounts", characterCounts);
            json.WriteStringArray("sections", sections);
            json.WriteStringValue("tableOfContents", tableOfContents);
            json.WriteObjectEnd();
            json.WriteObjectEnd();
        }

        /// <summary>
        /// Returns the stored array itself, not a copy.
        /// </summary>
        internal string[] Sections { get { return sections; } }
    }
}
