/*
 * Holds the names the app stores data under: short one- or two-letter property codes for card
 * data, plus key names for queries, marks, book layouts, the registry and tree state. The static
 * constructor fills Properties once, before the class is first used, registering one definition
 * per property type under its code. The class also converts between DateTime and JavaScript-style
 * millisecond counts measured from JsDateTimeBase.
 */
using System;
using System.Collections.Generic;

namespace Scriptorium
{
    internal sealed class Schema
    {
        /// <summary>
        /// Use short property codes
        /// and "1" and "0" instead of "true" and "false"
        /// because it makes text files smaller.
        /// </summary>
        #region DataItem Properties

        internal static Dictionary<string, AProperty> Properties;

        internal const string p_key = "key";

        internal const string p_timeRecycled = "R";
        internal const string p_version = "V";
        internal const string p_isAvailableOffLine = "a";
        internal const string p_wasUploadedToCloud = "c";

        internal const string p_unauthorizedBook = "UnauthorizedBook";

        internal const string p_authors = "A";
        internal const string p_categories = "C";
        internal const string p_description = "D";
        internal const string p_timeLoaded = "d";
        internal const string p_timeModified = "dm";
        internal const string p_packageFormat = "f";
        internal const string p_genres = "G";
        internal const string p_currentBookref = "H";
        internal const string p_coverPageImage = "I";
        internal const string p_coverPageImageTimestamp = "i";
        internal const string p_coverPageImageNotUploaded = "iu";
        internal const string p_keywords = "K";
        internal const string p_language = "L";
        internal const string p_sourceLanguage = "l";
        internal const string p_seriesNumber = "N";
        internal const string p_lastTimeOpened = "O";
        internal const string p_datePublished = "P";
        internal const string p_progress = "p";
        internal const string p_series = "S";
        internal const string p_size = "s";
        internal const string p_title = "T";
        internal const string p_subtitle = "t";
        internal const string p_sourceUrl = "U";
        internal const string p_fixedPaginationMode = "FP";
        private const string p_members = "m";
        private const string p_bookCardRef = "k";
        private const string p_itemVersion = "v";

        /// <summary>
        /// This array fixes only a list of codes; putting a code here does not register a
        /// definition in Properties, which only the static constructor fills.
        /// </summary>
        internal static readonly string[] BookProperties = new string[]
        {
            p_genres,
            p_categories,
            p_keywords,
            p_authors,
            p_series,
            p_seriesNumber,
            p_title,
            p_subtitle,
            p_description,
            p_datePublished,
            p_sourceUrl,
            p_timeLoaded,
            p_lastTimeOpened,
            p_currentBookref,
            p_progress,
            p_coverPageImage,
            p_language,
            p_fixedPaginationMode,
            p_key,
            p_timeModified,
            p_isAvailableOffLine,
            p_wasUploadedToCloud,
            p_unauthorizedBook
        };

        private static void Add(AProperty property)
        {
            // Dictionary.Add throws ArgumentException when two definitions share a code, so a
            // duplicate makes the static constructor fail, and every later use of Schema then
            // throws TypeInitializationException.
            Properties.Add(property.Code, property);
        }

        /// <summary>
        /// Base instant for the millisecond conversions; its Kind is Unspecified, and the
        /// conversions apply no time-zone adjustment.
        /// </summary>
        internal static DateTime JsDateTimeBase = new DateTime(1969, 12, 31, 16, 0, 0);

        internal static DateTime GetDateTimeFromJSMilliseconds(long jsMilliseconds)
        {
            // Each millisecond adds TicksPerMillisecond (10,000) ticks to the base, so 1,500 ms
            // gives a DateTime 1.5 seconds after JsDateTimeBase.
            return new DateTime(jsMilliseconds * TimeSpan.TicksPerMillisecond + JsDateTimeBase.Ticks);
        }

        internal static long GetJsMillisecondsFromDateTime(DateTime dateTime)
        {
            // Inverse of the method above. Integer division drops any ticks below a whole
            // millisecond, truncating toward zero, so 15,000 ticks after the base give 1 and 5,000
            // ticks before it give 0.
            return (dateTime.Ticks - JsDateTimeBase.Ticks) / TimeSpan.TicksPerMillisecond;
        }

        static Schema()
        {
            // Field initializers such as JsDateTimeBase and BookProperties have already run when
            // this body starts; each Add call registers one definition under its Code.
            Properties = new Dictionary<string, AProperty>();



            Add(KeyProperty.Definition);

            Add(GenresProperty.Definition);
            Add(CategoriesProperty.Definition);
            Add(KeywordsProperty.Definition);

            Add(IsAvailableOffLineProperty.Definition);
            Add(WasUploadedToCloudProperty.Definition);

            Add(UnauthorizedBookProperty.Definition);

            Add(AuthorsProperty.Definition);

            Add(SeriesProperty.Definition);
            Add(SeriesNumberProperty.Definition);
            Add(TitleProperty.Definition);
            Add(SubtitleProperty.Definition);
            Add(DescriptionProperty.Definition);
            Add(DatePublishedProperty.Definition);
            Add(SourceUrlProperty.Definition);

            Add(TimeLoadedProperty.Definition);
            Add(TimeModifiedProperty.Definition);
            Add(LastTimeOpenedProperty.Definition);

            Add(CurrentBookrefProperty.Definition);
            Add(ProgressProperty.Definition);
            Add(CoverPageImageProperty.Definition);

            Add(LanguageProperty.Definition);
            Add(PackageFormatProperty.Definition);
            Add(SourceLanguageProperty.Definition);

            Add(SizeProperty.Definition);
            Add(FixedPaginationModeProperty.Definition);
        }

        #endregion

        #region Query

        internal const string Query_Rules = "f_rules";
        internal const string Query_Property = "property";

        internal const string Query_Sort = "sort";
        internal const string Query_Sort_Ascending = "ascending";
        internal const string Query_Sort_Descending = "descending";
        internal const string Query_Grouping = "grouping";
        internal const string Query_Grouping_NoGrouping = "noGrouping";
        internal const string Query_Grouping_GroupAll = "groupAll";
        internal const string Query_Grouping_GroupIfDefined = "groupIfDefined";
        internal const string Query_Grouping_GroupRejectingUndefined = "groupRejectingUndefined";

        internal const string Query_Combine = "combine";

        #endregion

        #region Marks

        internal const string Mark_MarksFormatVersion = "marksFormatVersion";
        internal const string Mark_Marks = "marks";
        internal const string Mark_TimeCreated = "time";
        /// <summary>
        /// Holds the same text as p_timeModified.
        /// </summary>
        internal const string Mark_TimeModified = "dm";
        internal const string Mark_Bookref = "bookref";
        internal const string Mark_Quote = "quote";
        internal const string Mark_Style = "style";

        internal const string Mark_Note = "note";

        #endregion

        #region BookLayout

        internal const string BookLayout_SectionMeasures = "sectionMeasures";
        internal const string BookLayout_HasOriginalStyle = "hasOriginalStyle";
        internal const string BookLayout_CharacterCounts = "characterCounts";
        internal const string BookLayout_Sections = "sections";
        internal const string BookLayout_TableOfContents = "tableOfContents";

        #endregion

        #region Registry

        internal const string Registry_DataItems = "dataItems";
        internal const string Registry_MruList = "mruList";
        internal const string Registry_ActiveDataItemKey = "activeDataItemKey";
        internal const string Registry_Debug = "debug";

        #endregion

        #region Tree

        internal const string Tree_CurrentFolderPath = "f_currentFolderPath";
        internal const string Tree_FirstVisible = "f_firstVisible";
        internal const string Tree_OpenedSet = "f_opened";
        /// <summary>
        /// Tree_Null, Tree_True and Tree_False write null and booleans out as text, unlike the
        /// integers 0 and 1 held by Bool_False and Bool_True.
        /// </summary>
        internal const string Tree_Null = "null";
        internal const string Tree_True = "true";
        internal const string Tree_False = "false";

        #endregion

        #region Miscellaneous

        internal const string Library_Id = "LibraryId";

        internal const int Bool_False = 0;
        internal const int Bool_True = 1;

        #endregion
    }
}
