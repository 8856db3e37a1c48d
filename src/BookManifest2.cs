/*
 * Holds a book's manifest, read from and written to a JSON file named BookManifest.json, and
 * copies its metadata onto a library book card. Loading starts in LoadFromDeviceAsync or
 * LoadManifestFromDeviceOrLibraryAsync, which hand the text to the parsing constructor;
 * SaveOnDevice goes the other way through Write. Fields are set only while parsing; afterwards
 * only SourceFileName and the style flag can change. TransferToBookCard then fills the empty slots
 * of a card from the manifest without overwriting anything the card already has, and uses the
 * static helpers to normalize dates, cover paths and author names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Storage;

namespace Scriptorium
{
    /// <summary>
    /// String fields keep the raw parsed text, and every string property passes it through
    /// HtmlBridge.OutStr on the way out. The array and author members are returned as stored.
    /// Fields are readonly, so only the JSON constructor can fill them.
    /// </summary>
    public sealed class BookManifest2 : IBookManifestClass
    {
        // fields
        private const string BookManifestFileName = "BookManifest.json";

        private readonly string manifestFormatVersion;
        private string sourceFileName;
        private readonly string externalCoverUrl;
        private readonly string tableOfContents;
        /// <summary>
        /// Sections, genres and authors stay null when their keys are missing from the JSON, while
        /// missing string keys become "".
        /// </summary>
        private readonly string[] sections;
        private readonly string timeLoaded;
        private readonly List<SAuthor> authors;
        private readonly string description;
        private readonly string packageFormat;
        private readonly string[] genres;
        private readonly string coverPageImage;
        private readonly string language;
        private readonly string sourceLanguage;
        private readonly string seriesNumber;
        private readonly string datePublished;
        private readonly string series;
        private readonly string size;
        private readonly string title;
        private readonly string subtitle;
        private readonly string sourceUrl;
        /// <summary>
        /// Read from and written under the JSON key of the same spelling, and exposed publicly as
        /// StyleSupportShouldBeDisabled.
        /// </summary>
        private bool version_2_6_compatibile;

        // properties
        public string ManifestFormatVersion
        {
            get { return HtmlBridge.OutStr(manifestFormatVersion); }
        }

        public string SourceFileName
        {
            get { return HtmlBridge.OutStr(sourceFileName); }
            // The incoming value goes through HtmlBridge.InStr before it is stored, the
            // counterpart of the OutStr call in the getter.
            set
            {
                HtmlBridge.InStr(ref value);
                sourceFileName = value;
            }
        }

        public string ExternalCoverUrl
        {
            get { return HtmlBridge.OutStr(externalCoverUrl); }
        }

        public string TableOfContents
        {
            get { return HtmlBridge.OutStr(tableOfContents); }
        }

        public string[] Sections
        {
            get { return sections; }
        }

        public string TimeLoaded
        {
            get { return HtmlBridge.OutStr(timeLoaded); }
        }

        /// <summary>
        /// Private because only TransferToBookCard reads the author list, and it needs Role and
        /// Name, which the card does not keep.
        /// </summary>
        private List<SAuthor> Authors
        {
            get { return authors; }
        }

        public string Description
        {
            get { return HtmlBridge.OutStr(description); }
        }

        public string PackageFormat
        {
            get { return HtmlBridge.OutStr(packageFormat); }
        }

        public string[] Genres
        {
            get { return genres; }
        }

        public string CoverPageImage
        {
            get { return HtmlBridge.OutStr(coverPageImage); }
        }

        public string Language
        {
            get { return HtmlBridge.OutStr(language); }
        }

        public string SourceLanguage
        {
            get { return HtmlBridge.OutStr(sourceLanguage); }
        }

        public string SeriesNumber
        {
            get { return HtmlBridge.OutStr(seriesNumber); }
        }

        public string DatePublished
        {
            get { return HtmlBridge.OutStr(datePublished); }
        }

        public string Series
        {
            get { return HtmlBridge.OutStr(series); }
        }

        public string Size
        {
            get { return HtmlBridge.OutStr(size); }
        }

        public string Title
        {
            get { return HtmlBridge.OutStr(title); }
        }

        public string Subtitle
        {
            get { return HtmlBridge.OutStr(subtitle); }
        }

        public string SourceUrl
        {
            get { return HtmlBridge.OutStr(sourceUrl); }
        }

        public bool StyleSupportShouldBeDisabled
        {
            get { return version_2_6_compatibile; }
            set { version_2_6_compatibile = value; }
        }

        // methods
        internal static async Task<BookManifest2> LoadFromDeviceAsync(StorageFolder bookFolder)
        {
            BookManifest2 result = null;

            try
            {
                // TryGetItemAsync gives null rather than throwing when the manifest file is
                // absent, so a book folder without one leads to a null result.
                IStorageItem item = await bookFolder.TryGetItemAsync(BookManifestFileName);

                StorageFile file = (StorageFile)item;
                if (file != null)
                {
                    string jsonString = await FileIO.ReadTextAsync(file);

                    // The text is parsed in memory; if the JSON is malformed, the parser's
                    // exception is caught below and null is returned.
                    result = new BookManifest2(new JsonParser(new StringReader(jsonString)));
                }
            }
            catch (Exception ex)
            {
                // Any failure, from I/O or parsing, is only counted. Callers must handle a null
                // result.
                AnalyticsTracker.CountError(43);
            }

            return result;
        }

        internal static async Task<BookManifest2> LoadManifestFromDeviceOrLibraryAsync(ALibrary Library, string bookCardKey)
        {
            BookManifest2 result = null;

            try
            {
                // The key both finds the card in the deck and names the book's folder inside the
                // library folder.
                ABookCard bookCard = (ABookCard)(Library.CardTree.CardDeck.Get(bookCardKey));

                if (bookCard != null)
                {
                    // try to retrieve library book manifest
                    if (bookCard.IsAvailableOffLine)
                    {
                        IStorageItem bookFolderItem; 
                        bookFolderItem = await Library.LibraryFolder.TryGetItemAsync(bookCardKey);

                        StorageFolder bookFolder = (StorageFolder)bookFolderItem;
                        if (bookFolder != null)
                        {
                            // The device copy is loaded first, but it may be replaced by the
                            // library copy just below.
                            result = await LoadFromDeviceAsync(bookFolder);
                        }
                        else
                        {
                            AnalyticsTracker.CountError(117);
                        }
                    }
                    // When the cloud mapping is available, the library manifest is read as well
                    // and wins over the device copy. If that read throws, the device result loaded
                    // earlier is still returned.
                    if (await Library.EnsureLibraryToCloudMappingAsync(bookCard))
                    {
                        // get imported book from library manifest
                        string value;

                        value = await bookCard.ReadTextFromLibraryAsync(bookCard.libraryBookManifest);

                        result = new BookManifest2(new JsonParser(new StringReader(value)));
                    }
                }
            }
            catch (Exception ex)
            {
                AnalyticsTracker.CountError(46);
            }

            return result;
        }

        internal async Task SaveOnDevice(StorageFolder bookFolder)
        {
            // Serializes into an in-memory string first, so the file is created in a single call
            // with the complete text.
            StringWriter writer = new StringWriter();
            Write(new JsonWriter(writer));
            string text = writer.ToString();
            await BookFileHelper.CreateFileByPathAsync(bookFolder, BookManifestFileName, text);
        }

        /// <summary>
        /// Leaves every field at its default of null, unlike the parsing constructor, which starts
        /// the strings at "".
        /// </summary>
        public BookManifest2()
        {
        }

        internal BookManifest2(JsonParser json)
        {
            // Defaults first, so any key missing from the JSON leaves an empty string and the
            // getters never see null for these fields.
            manifestFormatVersion = "";
            sourceFileName = "";
            externalCoverUrl = "";
            tableOfContents = "";
            sections = null;
            timeLoaded = "";
            authors = null;
            description = "";
            packageFormat = "";
            genres = null;
            coverPageImage = "";
            language = "";
            sourceLanguage = "";
            seriesNumber = "";
            datePublished = "";
            series = "";
            size = "";
            title = "";
            subtitle = "";
            sourceUrl = "";

            // Keys are consumed one at a time until ReadComma finds no more. The closing brace is
            // read even when no object start was reported.
            if (json.ReadObjectStart())
            {
                do
                {
                    // Key order in the file does not matter, and a repeated key simply overwrites
                    // the earlier value.
                    switch (json.ReadKeyName())
                    {
                        case "manifestFormatVersion":
                            manifestFormatVersion = json.ReadString();
                            break;
                        case "packageFormat":
                            packageFormat = json.ReadString();
                            break;
                        case "sourceUrl":
                            sourceUrl = json.ReadString();
                            break;
                        case "sourceFileName":
                            sourceFileName = json.ReadString();
                            break;
                        case "externalCoverUrl":
                            externalCoverUrl = json.ReadString();
                            break;
                        case "title":
                            title = json.ReadString();
                            break;
                        case "subtitle":
                            subtitle = json.ReadString();
                            break;
                        case "description":
                            description = json.ReadString();
                            break;
                        case "series":
                            series = json.ReadString();
                            break;
                        case "seriesNumber":
                            seriesNumber = json.ReadString();
                            break;
                        case "coverPageImage":
                            coverPageImage = json.ReadString();
                            break;
                        case "datePublished":
                            datePublished = json.ReadString();
                            break;
                        case "timeLoaded":
                            timeLoaded = json.ReadString();
                            break;
                        case "language":
                            language = json.ReadString();
                            break;
                        case "sourceLanguage":
                            sourceLanguage = json.ReadString();
                            break;
                        case "size":
                            size = json.ReadString();
                            break;
                        case "tableOfContents":
                            tableOfContents = json.ReadString();
                            break;
                        case "authors":
                            {
                                // A fresh list replaces any earlier one, so a second "authors" key
                                // discards the authors of the first.
                                this.authors = new List<SAuthor>();
                                if (json.ReadArrayStart())
                                {
                                    do
                                    {
                                        SAuthor author;
                                        author = new SAuthor();

                                        // Unknown author keys fall through the inner switch
                                        // without being read. Only role, name and email are taken.
                                        if (json.ReadObjectStart())
                                        {
                                            do
                                            {
                                                switch (json.ReadKeyName())
                                                {
                                                    case "role":
                                                        author.Role = json.ReadString();
                                                        break;
                                                    case "name":
                                                        author.Name = json.ReadString();
                                                        break;
                                                    case "email":
                                                        author.EMail = json.ReadString();
                                                        break;
                                                }
                                            }
                                            while (json.ReadComma());
                                        }
                                        // Each array element is closed here whether or not it
                                        // opened as an object. The author is added even when all
                                        // three fields are missing.
                                        json.ReadObjectEnd();

                                        this.authors.Add(author);
                                    }
                                    while (json.ReadComma());
                                }
                                json.ReadArrayEnd();
                            }
                            break;
                        case "genres":
                            // Stored exactly as read. TransferToBookCard maps each genre to its
                            // unified form later, and only when it copies them to a card.
                            genres = json.ReadStringArray();
                            break;
                        case "sections":
                            sections = json.ReadStringArray();
                            break;
                        case "version_2_6_compatibile":
                            this.version_2_6_compatibile = json.ReadBool();
                            break;
                        default:
                            // The value of an unrecognized key is skipped, so files carrying extra
                            // fields still load.
                            json.ReadValue();
                            break;
                    }
                }
                while (json.ReadComma());
            }
            json.ReadObjectEnd();
        }

        /// <summary>
        /// Key order mirrors the parsing constructor. Every string field is always written; authors
        /// and the compatibility flag are written only when present or true, which matches what the
        /// parser assumes when they are missing.
        /// </summary>
        void Write(JsonWriter json)
        {
            json.WriteObjectStart();
            {
                json.WriteStringValue("manifestFormatVersion", this.manifestFormatVersion);
                json.WriteStringValue("packageFormat", this.packageFormat);
                json.WriteStringValue("sourceUrl", this.sourceUrl);
                json.WriteStringValue("sourceFileName", this.sourceFileName);
                json.WriteStringValue("externalCoverUrl", this.externalCoverUrl);
                json.WriteStringValue("title", this.title);
                json.WriteStringValue("subtitle", this.subtitle);
                json.WriteStringValue("description", this.description);
                json.WriteStringValue("series", this.series);
                json.WriteStringValue("seriesNumber", this.seriesNumber);
                json.WriteStringValue("coverPageImage", this.coverPageImage);
                json.WriteStringValue("datePublished", this.datePublished);
                json.WriteStringValue("timeLoaded", this.timeLoaded);
                json.WriteStringValue("language", this.language);
                json.WriteStringValue("sourceLanguage", this.sourceLanguage);
                json.WriteStringValue("size", this.size);
                json.WriteStringValue("tableOfContents", this.tableOfContents);

                // authors
                if (this.authors != null && this.authors.Count > 0)
                {
                    // An empty or null author list omits the key entirely; reading it back gives
                    // null authors rather than an empty list.
                    json.WriteKey("authors");
                    json.WriteArrayStart();
                    {
                        for (int i = 0; i < this.authors.Count; i++)
                        {
                            SAuthor author = this.authors[i];

                            json.WriteObjectItemStart();
                            json.WriteStringValue("role", author.Role);
                            json.WriteStringValue("name", author.Name);
                            json.WriteStringValue("email", author.EMail);
                            json.WriteObjectEnd();
                        }
                    }
                    json.WriteArrayEnd();
                }

                json.WriteStringArray("genres", this.genres);
                json.WriteStringArray("sections", this.sections);

                // A false flag is left out because the parser's default is already false.
                if (this.version_2_6_compatibile)
                {
                    json.WriteBoolValue("version_2_6_compatibile", this.version_2_6_compatibile);
                }
            }
            json.WriteObjectEnd();
        }

        /// <summary>
        /// Copies manifest metadata onto a card, creating the card when none is given. Every value
        /// is transferred only where the card's slot is still empty (null, 0 or MinValue), so
        /// values already on an existing card are never replaced.
        /// </summary>
        internal ABookCard TransferToBookCard(CardTree2 cardTree, ABookCard bookCard, string cardKey)
        {
            if (bookCard == null)
            {
                bookCard = ABookCard.CreateBookCard(cardTree.Library, cardKey);

                // Only a newly created card takes the manifest's load time. An existing card keeps
                // its own and has its version bumped instead.
                bookCard.SetTimeLoaded(BookManifest2.ConvertTimeFromBBZ(this.TimeLoaded));
            }
            else
            {
                bookCard.IncreaseVersion();
            }

            // strings

            TransferStringValue(ref bookCard.Title, this.Title);
            // Each string goes through the property getter and then TransferStringValue, which
            // trims it and skips blanks.
            TransferStringValue(ref bookCard.Subtitle, this.Subtitle);
            TransferStringValue(ref bookCard.SourceUrl, this.SourceUrl);
            TransferStringValue(ref bookCard.Series, this.Series);

            int count;
            {
                // genres

                if (this.Genres != null && bookCard.Genres == null)
                {
                    // Genres are copied only when the card has none at all. There is no merge with
                    // existing genres.
                    bookCard.Genres = new SValue[this.Genres.Length];

                    for (int i = 0; i < bookCard.Genres.Length; i++)
                    {
                        string genre = GenreLookup.GetUnifiedGenre(this.Genres[i]);

                        bookCard.Genres[i] = new SValue(genre);
                    }
                }

                // series

                if (this.SeriesNumber != "" && bookCard.SeriesNumber == 0)
                {
                    int seriesNumber;

                    // A series number that is not a plain integer, such as "2.5", fails TryParse
                    // and is ignored, leaving the card's 0.
                    if (int.TryParse(this.SeriesNumber, out seriesNumber))
                    {
                        bookCard.SeriesNumber = seriesNumber;
                    }
                }

                // dates

                if (this.DatePublished != "")
                {
                    // A card without a published date (MinValue) takes the manifest's.
                    if (bookCard.DatePublished == DateTime.MinValue)
                        bookCard.DatePublished = ConvertTimeFromBBZ(this.DatePublished);
                }
            }

            {
                // CoverPageImage
                if (this.CoverPageImage != "" && bookCard.CoverPageImage == null)
                {
                    // The stored path is made relative by stripping the library folder prefix.
                    // Timestamp 0 and the not-uploaded flag are reset along with the new image.
                    bookCard.CoverPageImage = ConvertCoverPageImage(this.CoverPageImage);

                    bookCard.CoverPageImageTimestamp = 0;

                    bookCard.CoverPageImageNotUploaded = false;
                }
            }

            // authors

            count = this.Authors != null ? this.Authors.Count : 0;

            if (count > 0)
            {
                List<string> authors = new List<string>();

                // For a non-empty list, at most one name is taken. Index 0 is accepted whatever
                // its role; a later entry is considered only when its role starts with "aut",
                // ignoring case. The loop breaks after the first name that survives cleanup.
                for (int i = 0; i < count; i++)
                {
                    string authorName;

                    // process the first author listed, or first author with role "aut"
                    if (this.Authors[i].Name != null && (i == 0 || (this.Authors[i].Role != null && this.Authors[i].Role.ToLower().StartsWith("aut"))))
                    {
                        // A name that is blank after trimming skips this entry, so the search
                        // moves on to later authors with an "aut" role.
                        authorName = this.Authors[i].Name.Trim();

                        if (authorName != "")
                        {
                            // Splitting on single spaces leaves empty words for runs of spaces;
                            // the backward loop rebuilds the name from the non-empty words in
                            // their original order. For example, "Ann  Lee" splits into ["Ann",
                            // "", "Lee"] and becomes "Ann Lee".
                            string[] words = authorName.Split(' ');

                            authorName = "";

                            for (int j = words.Length - 1; j >= 0; j--)
                            {
                                words[j] = words[j].Trim();

                                if (words[j] != "")
                                {
                                    if (authorName.Length > 0)
                                    {
                                        authorName = " " + authorName;
                                    }
                                    authorName = words[j] + authorName;
                                }
                            }

                            authorName = authorName.Trim();
                            if (authorName != "")
                            {
                                // The cleaned name is parsed by the authors property definition,
                                // and its string form is what gets stored on the card.
                                string normalizedAuthorName = AuthorsProperty.Definition.ParsePropertyValue(authorName).AsString;

                                authors.Add(normalizedAuthorName.Trim());

                                break;
                            }
                        }
                    }
                }

                // As with the other fields, a card that already has authors keeps them.
                if (authors.Count > 0 && bookCard.Authors == null)
                {
                    bookCard.Authors = new SValue[authors.Count];

                    for (int i = 0; i < authors.Count; i++)
                    {
                        bookCard.Authors[i] = new SValue(authors[i]);
                    }
                }
            }

            return bookCard;
        }

        /// <summary>
        /// Writes only into a null target. A source that is null, empty or whitespace-only leaves
        /// the target unchanged; otherwise the trimmed source is stored.
        /// </summary>
        static private void TransferStringValue(ref string target, string source)
        {
            if (target == null && source != null)
            {
                source = source.Trim();

                if (source != "")
                {
                    target = source;
                }
            }
        }

        /// <summary>
        /// Normalizes two known variants before parsing: a bare year, and a colon joining date and
        /// time. Null or unparseable input yields new DateTime(0), which equals DateTime.MinValue,
        /// the value TransferToBookCard treats as "no date".
        /// </summary>
        static internal DateTime ConvertTimeFromBBZ(string time)
        {
            if (time != null)
            {
                // fix date format, time format variants

                if (time.Length == ("2014").Length)
                {
                    // A four-character value is taken as a year alone: "2014" becomes
                    // "2014-01-01".
                    time += "-" + "01" + "-" + "01";
                }

                // Checks the character right after a 10-character date. "2014/05/06:12:30" becomes
                // "2014/05/06 12:30", which TryParse accepts.
                if (time.Length > ("YYYY/MM/DD").Length && time[("YYYY/MM/DD").Length] == ':')
                {
                    time = time.Substring(0, ("YYYY/MM/DD").Length) + " " + time.Substring(("YYYY/MM/DD").Length + 1);
                }

                // parse

                {
                    // DateTime.TryParse uses the current culture, so ambiguous day/month orders
                    // depend on the device settings.
                    if (System.DateTime.TryParse(time, out DateTime result))
                    {
                        return result;
                    }
                }
            }

            return new DateTime(0);
        }

        static private string ConvertCoverPageImage(string coverPageImage)
        {
            if (coverPageImage != null)
            {
                // The segment pattern [^/]+ matches one folder name only, so only the part up to
                // the book's own folder is removed and deeper subfolders are kept.
                Regex regex = new Regex("ms-appdata:///local/library/[^/]+/");

                coverPageImage = regex.Replace(coverPageImage, "");
            }

            return coverPageImage;
        }
    }
}
