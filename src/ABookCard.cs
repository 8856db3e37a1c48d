/*
 * Holds one book's metadata card, shared by libraries kept on disk and on OneDrive. It reads and
 * writes the card as BookMetadata.json with short JSON keys, and it decides which way to sync by
 * comparing modification timestamps. CreateBookCard picks the concrete subclass from
 * ALibrary.useOneDrive. The storage-specific virtual methods here only await an empty task and
 * return MinValue, false, null, 0 or default unless a subclass overrides them. Read fills the
 * fields and then registers known author, category, genre and keyword values. CopyPropertiesFrom
 * merges a freshly loaded copy into this card and reports whether anything differed. Library reads
 * and writes require EnsureCardToLibraryMappingAsync to succeed first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

namespace Scriptorium {
  /// <summary>
  /// Abstract, so concrete cards come from CreateBookCard, which returns either BookCardOnDisk or
  /// BookCardOnOneDrive.
  /// </summary>
  abstract class ABookCard : ACard {

    //--properties gleaned from the book (and from other devices where the book was opened)

    internal readonly ALibrary Library;

    internal string Title; // never null, might be an empty string
    /// <summary>
    /// Serialized under key "t"; Read leaves it untouched when the key is absent.
    /// </summary>
    internal string Subtitle;
    /// <summary>
    /// Serialized under key "U".
    /// </summary>
    internal string SourceUrl;
    internal SValue[] Genres; // value is a BSISAC category - when creating files on disk, empty array creates a null property
    internal string Series; // never null, might be empty
    /// <summary>
    /// Serialized under key "N" and copied by plain integer comparison in CopyPropertiesFrom.
    /// </summary>
    internal int SeriesNumber;
    internal DateTime DatePublished; // use DateTime.MinValue if no published date
    internal string CoverPageImage; // never null, might be empty
    /// <summary>
    /// ReplaceCoverImageAsync sets it to the current time in whole minutes. BookCoverUrl appends it
    /// as a "?v=" query, so a replaced cover gets a different URL from the old one.
    /// </summary>
    internal long CoverPageImageTimestamp; // helps updating covers in UI
    internal SValue[] Authors; // author names, never null, can be empty
    internal string CurrentBookref; // skipped to top level in the book, should be a valid bookref from the book
    internal DateTime LastTimeOpened;
    /// <summary>
    /// Serialized under key "p".
    /// </summary>
    internal int Progress; // field is signed but the value is always nonnegative
    internal SValue[] Categories; // categories, never null, at least "Inbox"
    /// <summary>
    /// ArraysAreEqual treats null and an empty array as different, so a change between them still
    /// counts as a change.
    /// </summary>
    internal SValue[] Keywords; // tags, can be null
    internal string Description; // never null, might be an empty string
    internal string Language; // never null, might be an empty string
    /// <summary>
    /// Serialized under key "FP".
    /// </summary>
    internal string FixedPaginationMode;
    // subclasses keep document list

    //--properties needed for display (will be derived when loading from disk)

    List<MarkCard> marks;
    /// <summary>
    /// Set and read only through the Sections property; Write does not serialize it.
    /// </summary>
    string[] sections;

    //--properties needed for communication with OneDrive

    internal SFolder libraryBookFolder; // on disk - (DiskFolder)book / on cloud - (OneDriverFolder)books/(string)book.id
    internal SFile libraryBookManifest; // on disk - (DiskFile)book.scb / on cloud - (OneDriveFile)books/(string)book.id/BookManifest.json
    internal SFile libraryBookMetadata; // on disk - (DiskFile)book/BookMetadata.json / on cloud - (OneDriveFile)books/(string)book.id/BookMetadata.json
    /// <summary>
    /// Cleared by ClearLibraryMapping and carried to loaded copies by LoadCopyFromLibraryAsync.
    /// </summary>
    internal SFile libraryMarks; // on disk - (DiskFile)book/Marks.json / on cloud - (OneDriveFile)books/(string)book.id/Marks.json

    /// <summary>
    /// Matched by exact string comparison against category values in RestoreFromLegacyRecycleBin.
    /// </summary>
    const string CategoryDeleted = "!RECYCLED";
    /// <summary>
    /// A timestamp equal to this value makes Write omit the "i" and "iu" keys, and makes
    /// BookCoverUrl omit the version query.
    /// </summary>
    internal const long DefaultCoverPageImageTimestamp = 0;

    //--serialization

    const int maxOutputFileSizeInKB = 20;

    protected ABookCard(ALibrary library, string key) : base(key) {
      Library = library;
    }

    /// <summary>
    /// The casts require the library's runtime type to match the useOneDrive flag. A mismatched
    /// library throws InvalidCastException here.
    /// </summary>
    internal static ABookCard CreateBookCard(ALibrary library, string key) {
      if (!ALibrary.useOneDrive) return new BookCardOnDisk((DiskLibrary)library, key);
      return new BookCardOnOneDrive((OneDriveLibrary)library, key);
    }

    //--memory management

    [System.Diagnostics.Conditional("DEBUG")]
    internal void DebugVerify() {
      // The Conditional("DEBUG") attribute removes calls to this method from release builds. In
      // debug builds it counts each non-null string field and each element of each non-null array
      // field.
      DebugVerifyString(Title);
      DebugVerifyString(Subtitle);
      DebugVerifyString(SourceUrl);
      DebugVerifyArray(Genres);
      DebugVerifyString(Series);
      DebugVerifyString(CoverPageImage);
      DebugVerifyArray(Authors);
      DebugVerifyString(CurrentBookref);
      DebugVerifyArray(Categories);
      DebugVerifyArray(Keywords);
      DebugVerifyString(Language);
      DebugVerifyString(FixedPaginationMode);
      // subclasses verify the document list
    }

    /// <summary>
    /// The Conditional attribute drops calls from release builds; null strings are not counted.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    static void DebugVerifyString(string value) {
      if (value != null) AnalyticsTracker.Count("BookCardStrings");
    }

    /// <summary>
    /// Counts once per element, so an array of 3 values adds 3 to the counter, while null or empty
    /// arrays add nothing.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    static void DebugVerifyArray(SValue[] strings) {
      if (strings != null) {
        for (int i = 0; i < strings.Length; i++) AnalyticsTracker.Count("BookCardArrays");
      }
    }

    /// <summary>
    /// Compares element by element and in order, using AsString. For example, ["A","B"] against
    /// ["B","A"] is false, and null against [] is false.
    /// </summary>
    internal static bool ArraysAreEqual(SValue[] array1, SValue[] array2) {
      // Reference equality covers both-null and same-instance arrays before any element access.
      if (array1 == array2) return true;
      if (array1 == null || array2 == null) return false;
      if (array1.Length != array2.Length) return false;
      for (int i = 0; i < array1.Length; i++) {
        if (array1[i].AsString != array2[i].AsString) return false;
      }
      return true;
    }

    /// <summary>
    /// The base class merges its own properties first. Each field below is then overwritten only
    /// when it differs, and any overwrite sets the result to true.
    /// </summary>
    internal override bool CopyPropertiesFrom(ACard card, DateTime timeModified) {
      bool changed = base.CopyPropertiesFrom(card, timeModified);
      // The cast throws if card is not a book card, so callers must pass another ABookCard.
      ABookCard bookCard = (ABookCard)card;
      // Arrays are assigned by reference, so after a merge both cards share the same array
      // instance.
      if (!ArraysAreEqual(Authors, bookCard.Authors)) { // check if any changed or newly introduced
        changed = true;
        Authors = bookCard.Authors;
      }
      if (!ArraysAreEqual(Categories, bookCard.Categories)) {
        changed = true;
        Categories = bookCard.Categories;
      }
      if (Description != bookCard.Description) {
        changed = true;
        Description = bookCard.Description;
      }
      if (!ArraysAreEqual(Genres, bookCard.Genres)) {
        changed = true;
        Genres = bookCard.Genres;
      }
      if (CurrentBookref != bookCard.CurrentBookref) {
        changed = true;
        CurrentBookref = bookCard.CurrentBookref;
      }
      if (CoverPageImage != bookCard.CoverPageImage) {
        changed = true;
        CoverPageImage = bookCard.CoverPageImage;
      }
      if (CoverPageImageTimestamp != bookCard.CoverPageImageTimestamp) {
        changed = true;
        CoverPageImageTimestamp = bookCard.CoverPageImageTimestamp;
      }
      if (CoverPageImageNotUploaded != bookCard.CoverPageImageNotUploaded) {
        changed = true;
        CoverPageImageNotUploaded = bookCard.CoverPageImageNotUploaded;
      }
      if (!ArraysAreEqual(Keywords, bookCard.Keywords)) {
        changed = true;
        Keywords = bookCard.Keywords;
      }
      if (SeriesNumber != bookCard.SeriesNumber) {
        changed = true;
        SeriesNumber = bookCard.SeriesNumber;
      }
      if (LastTimeOpened != bookCard.LastTimeOpened) {
        changed = true;
        LastTimeOpened = bookCard.LastTimeOpened;
      }
      if (DatePublished != bookCard.DatePublished) {
        changed = true;
        DatePublished = bookCard.DatePublished;
      }
      if (Progress != bookCard.Progress) {
        changed = true;
        Progress = bookCard.Progress;
      }
      if (Series != bookCard.Series) {
        changed = true;
        Series = bookCard.Series;
      }
      if (Title != bookCard.Title) {
        changed = true;
        Title = bookCard.Title;
      }
      if (Subtitle != bookCard.Subtitle) {
        changed = true;
        Subtitle = bookCard.Subtitle;
      }
      if (SourceUrl != bookCard.SourceUrl) {
        changed = true;
        SourceUrl = bookCard.SourceUrl;
      }
      if (Language != bookCard.Language) {
        changed = true;
        Language = bookCard.Language;
      }
      if (FixedPaginationMode != bookCard.FixedPaginationMode) {
        changed = true;
        FixedPaginationMode = bookCard.FixedPaginationMode;
      }
      // Do not copy TimeLoaded
      if (!WasUploadedToCloud && bookCard.WasUploadedToCloud) {
        changed = true;
        WasUploadedToCloud = true;
      }
      if (UnauthorizedBook != bookCard.UnauthorizedBook) {
        changed = true;
        UnauthorizedBook = bookCard.UnauthorizedBook;
      }
      // Copies the folder, manifest and metadata handles as a set, and only when this card has
      // none. An existing mapping is kept even if the other card points elsewhere.
      if (libraryBookFolder.IsNull) { // only overwrite if this card does not have its own library pointers
        libraryBookFolder = bookCard.libraryBookFolder;
        libraryBookManifest = bookCard.libraryBookManifest;
        libraryBookMetadata = bookCard.libraryBookMetadata;
      }
      return changed;
    }

    /// <summary>
    /// Reads a card from a book folder on the device; the folder name becomes the card key. It
    /// returns null when BookMetadata.json is absent, when Read reports imperfect parsing, or when
    /// any exception occurs.
    /// </summary>
    internal static async Task<ABookCard> LoadAsync(ALibrary library, StorageFolder bookFolder) {
      try {
        string bookref = bookFolder.Name;
        if (await bookFolder.TryGetItemAsync("BookMetadata.json") is StorageFile bookMetadataInLibrary) {
          JsonParser json = new JsonParser(new StringReader(await FileIO.ReadTextAsync(bookMetadataInLibrary)));
          ABookCard bookCardDescription = CreateBookCard(library, bookref);
          // do not call LatestChange here because we could be populating the LibraryCardTree, which we don't want to compromise with change reports
          if (BookFileHelper.IsTimeLoadedKey(bookref)) bookCardDescription.SetTimeLoaded(ATimeProperty.GetTimeFromCSharpTicks(bookref)); // books loaded in earlier sessions only have this one timestamp
          if (!(bookCardDescription.Read(json))) bookCardDescription = null; // consider it corrupted
          return bookCardDescription;
        }
      } catch (Exception) {
        AnalyticsTracker.CountError(36);
        // ignore error and return null
      }
      return null;
    }

    /// <summary>
    /// Builds a separate card from the library copy of BookMetadata.json and attaches this card's
    /// four library handles to it. It returns null when the mapping cannot be established or no
    /// metadata handle exists.
    /// </summary>
    internal async Task<ABookCard> LoadCopyFromLibraryAsync(DateTime libraryFolderTimeStamp) {
      ABookCard bookCard = null;
      if (await EnsureCardToLibraryMappingAsync() && !libraryBookMetadata.IsNull) {
        string json = await ReadTextFromLibraryAsync(libraryBookMetadata);
        JsonParser jsonParser = new JsonParser(new StringReader(json));
        bookCard = CreateBookCard(Library, Key);
        // Unlike LoadAsync, a parse failure here throws instead of returning null.
        if (!bookCard.Read(jsonParser)) {
          throw new InvalidDataException("BookMetadata.json file is corrupted in the archive " + Key);
        }
        // Stamping the copy with the library folder time lets later CompareTimeModified calls see
        // the two as equal.
        bookCard.SetTimeModified(libraryFolderTimeStamp, false);
        bookCard.libraryBookFolder = libraryBookFolder;
        bookCard.libraryBookManifest = libraryBookManifest;
        bookCard.libraryBookMetadata = libraryBookMetadata;
        bookCard.libraryMarks = libraryMarks;
      }
      return bookCard;
    }

    /// <summary>
    /// Serializes the card into libraryFolder/Key/BookMetadata.json, so the book's subfolder must
    /// already exist. The returned size is the string's character count.
    /// </summary>
    internal async Task<ulong> SaveOnDeviceAsync(StorageFolder libraryFolder) {
      try {
        StringWriter stringWriter = new StringWriter();
        Write(new JsonWriter(stringWriter));
        string text = stringWriter.ToString();
        await BookFileHelper.CreateFileByPathAsync(await libraryFolder.GetFolderAsync(Key), "BookMetadata.json", text);
        return (ulong)text.Length;
      } catch (Exception) {
        AnalyticsTracker.CountError(38);
        // Errors are counted and then rethrown to the caller.
        throw;
      }
    }

    /// <summary>
    /// Throws InvalidDataException when no library mapping can be established, so nothing is
    /// written without a mapping.
    /// </summary>
    internal async Task<ulong> SaveInLibraryAsync(ALibrary library) {
      if (!await EnsureCardToLibraryMappingAsync()) {
        AnalyticsTracker.CountError(118);
        throw new InvalidDataException("Error in the cloud - " + Key);
      }
      try {
        StringWriter stringWriter = new StringWriter();
        Write(new JsonWriter(stringWriter));
        string text = stringWriter.ToString();
        // The subclass decides where the text goes; its returned byte count is passed back
        // unchanged.
        ulong savedBytes = await WriteTextFileToLibraryAsync("BookMetadata.json", text, library);

        // add this as a last step - this might reenter a ready state with pending tasks (in case the book got deleted)
        library.CardTree.ValidateCardOnDevice(this);
        return savedBytes;
      } catch (Exception) {
        AnalyticsTracker.CountError(39);
        throw;
      }
    }

    //--other methods

    internal override bool Read(JsonParser json) {
      // Unknown keys do not stop parsing. Their values are skipped, but the result is false, and
      // LoadAsync then discards the card.
      bool parsedFlawlessly = true;
      IsAvailableOffLine = true; // force OFF by explicit reading the true value from JSON, or allowing for it to be defaulted to ON
      try {
        // Properties are read one by one until ReadComma reports no further comma.
        if (json.ReadObjectStart()) {
          do {
            string propertyName = json.ReadKeyName();
            switch (propertyName) {
            case "a": { // case added 2022-03
              // Any nonzero integer means true; for example, 2 sets IsAvailableOffLine on and 0
              // sets it off.
              int b = json.ReadInt();
              IsAvailableOffLine = b != 0;
            break; }
            case "c": { // case added 2022-03
              int b = json.ReadInt();
              WasUploadedToCloud = b != 0;
            break; }
            case "UnauthorizedBook": { // case added 2022-03
              int b = json.ReadInt();
              UnauthorizedBook = b != 0;
            break; }
            case "A": Authors = json.ReadStringValuesArray(); break;
            case "C": Categories = json.ReadStringValuesArray(); break;
            case "D": Description = json.ReadString(); break;
            case "G": Genres = json.ReadStringValuesArray(); break;
            case "H": CurrentBookref = json.ReadString(); break;
            case "I": CoverPageImage = json.ReadString(); break;
            case "i": CoverPageImageTimestamp = json.ReadLong(); break; // case added 2022-03
            case "iu": CoverPageImageNotUploaded = json.ReadBool(); break; // case added 2022-03
            case "K": Keywords = json.ReadStringValuesArray(); break;
            case "N": SeriesNumber = json.ReadInt(); break;
            case "O": LastTimeOpened = json.ReadDateTime(); break;
            case "P": DatePublished = json.ReadDateTime(); break;
            case "p": Progress = json.ReadInt(); break;
            case "S": Series = json.ReadString(); break;
            case "T": Title = json.ReadString(); break;
            case "t": Subtitle = json.ReadString(); break;
            case "U": SourceUrl = json.ReadString(); break;
            case "FP": FixedPaginationMode = json.ReadString(); break;
            case "L": Language = json.ReadString(); break;
            default:
              // Keys shared by all cards, such as the time properties, are handled by the base
              // class before a key is treated as unknown.
              if (!ReadBasePropertyValue(json, propertyName)) {
                AnalyticsTracker.CountError(161);
                parsedFlawlessly = false;
                json.ReadValue();
              }
              break;
            }
          } while (json.ReadComma());
        }
        json.ReadObjectEnd();
        // Runs only after the whole object parsed without an exception, so partial reads register
        // no values.
        CollectKnownValues();
        return parsedFlawlessly;
      } catch (Exception) {
        AnalyticsTracker.CountError(40);
        return false;
      }
    }

    /// <summary>
    /// Maps one serialized key to a property definition and a single grouping value. Flag, progress
    /// and series-number keys are read as integers; all other keys, including the array keys "A",
    /// "C", "G" and "K", are read as one string. It also accepts "key", "d" and "dm". For an
    /// unknown key it returns false and leaves the JSON value unread.
    /// </summary>
    internal static bool ReadGroupingValue(JsonParser json, string propertyName, out SPropertyValue groupingPropertyValue) {
      switch (propertyName) {
      case "a": groupingPropertyValue = new SPropertyValue(IsAvailableOffLineProperty.Definition, new GValue(json.ReadInt())); return true;
      case "c": groupingPropertyValue = new SPropertyValue(WasUploadedToCloudProperty.Definition, new GValue(json.ReadInt())); return true;
      case "UnauthorizedBook": groupingPropertyValue = new SPropertyValue(UnauthorizedBookProperty.Definition, new GValue(json.ReadInt())); return true;
      case "A": groupingPropertyValue = new SPropertyValue(AuthorsProperty.Definition, new GValue(json.ReadString())); return true;
      case "C": groupingPropertyValue = new SPropertyValue(CategoriesProperty.Definition, new GValue(json.ReadString())); return true;
      case "I": groupingPropertyValue = new SPropertyValue(CoverPageImageProperty.Definition, new GValue(json.ReadString())); return true;
      case "H": groupingPropertyValue = new SPropertyValue(CurrentBookrefProperty.Definition, new GValue(json.ReadString())); return true;
      case "P": groupingPropertyValue = new SPropertyValue(DatePublishedProperty.Definition, new GValue(json.ReadString())); return true;
      case "D": groupingPropertyValue = new SPropertyValue(DescriptionProperty.Definition, new GValue(json.ReadString())); return true;
      case "FP": groupingPropertyValue = new SPropertyValue(FixedPaginationModeProperty.Definition, new GValue(json.ReadString())); return true;
      case "G": groupingPropertyValue = new SPropertyValue(GenresProperty.Definition, new GValue(json.ReadString())); return true;
      case "key": groupingPropertyValue = new SPropertyValue(KeyProperty.Definition, new GValue(json.ReadString())); return true;
      case "K": groupingPropertyValue = new SPropertyValue(KeywordsProperty.Definition, new GValue(json.ReadString())); return true;
      case "O": groupingPropertyValue = new SPropertyValue(LastTimeOpenedProperty.Definition, new GValue(json.ReadString())); return true;
      case "p": groupingPropertyValue = new SPropertyValue(ProgressProperty.Definition, new GValue(json.ReadInt())); return true;
      case "S": groupingPropertyValue = new SPropertyValue(SeriesProperty.Definition, new GValue(json.ReadString())); return true;
      case "N": groupingPropertyValue = new SPropertyValue(SeriesNumberProperty.Definition, new GValue(json.ReadInt())); return true;
      case "U": groupingPropertyValue = new SPropertyValue(SourceUrlProperty.Definition, new GValue(json.ReadString())); return true;
      case "t": groupingPropertyValue = new SPropertyValue(SubtitleProperty.Definition, new GValue(json.ReadString())); return true;
      case "d": groupingPropertyValue = new SPropertyValue(TimeLoadedProperty.Definition, new GValue(json.ReadString())); return true;
      case "dm": groupingPropertyValue = new SPropertyValue(TimeModifiedProperty.Definition, new GValue(json.ReadString())); return true;
      case "T": groupingPropertyValue = new SPropertyValue(TitleProperty.Definition, new GValue(json.ReadString())); return true;
      case "L": groupingPropertyValue = new SPropertyValue(LanguageProperty.Definition, new GValue(json.ReadString())); return true;
      default: groupingPropertyValue = default; return false;
      }
    }

    /// <summary>
    /// Counterpart of ReadGroupingValue. Enum properties are written as integers and every other
    /// property as a string, keyed by the property's Code.
    /// </summary>
    internal static void WriteGroupingValue(JsonWriter json, AProperty groupingProperty, GValue groupingValue) {
      if (groupingProperty is AEnumProperty) {
        json.WriteIntValue(groupingProperty.Code, groupingValue.AsInt);
      } else {
        json.WriteStringValue(groupingProperty.Code, groupingValue.AsString);
      }
    }

    /// <summary>
    /// Writes one flat JSON object. Each property definition writes its own key and value, and the
    /// order below is the order a reader meets them.
    /// </summary>
    internal override void Write(JsonWriter json) {

      //-- the file contains just a JSON object with no root property name - and within this object, one property per value that is not left empty
      json.WriteObjectStart();

      // --first properties that need to be regenerable - in this order to help reading

      TimeLoadedProperty.Definition.Write(json, this);
      TimeModifiedProperty.Definition.Write(json, this);

      TitleProperty.Definition.Write(json, this);
      DatePublishedProperty.Definition.Write(json, this);

      CoverPageImageProperty.Definition.Write(json, this);
      AuthorsProperty.Definition.Write(json, this);

      LastTimeOpenedProperty.Definition.Write(json, this);
      CurrentBookrefProperty.Definition.Write(json, this);
      ProgressProperty.Definition.Write(json, this);
      FixedPaginationModeProperty.Definition.Write(json, this);

      CategoriesProperty.Definition.Write(json, this);

      DescriptionProperty.Definition.Write(json, this);

      GenresProperty.Definition.Write(json, this);
      KeywordsProperty.Definition.Write(json, this);
      SeriesProperty.Definition.Write(json, this);
      SeriesNumberProperty.Definition.Write(json, this);
      SourceUrlProperty.Definition.Write(json, this);
      SubtitleProperty.Definition.Write(json, this);
      LanguageProperty.Definition.Write(json, this);

      // local properties not uploaded to cloud
      IsAvailableOffLineProperty.Definition.Write(json, this);
      WasUploadedToCloudProperty.Definition.Write(json, this);
      UnauthorizedBookProperty.Definition.Write(json, this);

      // The cover version is written only when it is not the default. "iu" is written only when it
      // is true and a version exists, so a reader that lacks the key keeps its current value.
      if (CoverPageImageTimestamp != DefaultCoverPageImageTimestamp) {
        json.WriteLongValue("i", CoverPageImageTimestamp);
        if (CoverPageImageNotUploaded) json.WriteBoolValue("iu", true);
      }
      
      json.WriteObjectEnd();
    }

    /// <summary>
    /// Stays null until a caller assigns a list; IsMarkCollectionReady reports exactly that.
    /// </summary>
    internal List<MarkCard> Marks {
      set { marks = value; }
      get { return marks; }
    }

    internal bool IsMarkCollectionReady {
      get { return marks != null; }
    }

    internal string[] Sections {
      set { sections = value; }
      get { return sections; }
    }

    /// <summary>
    /// When the card is remapped to a different folder, the manifest, metadata and marks handles
    /// belonging to the old folder are dropped first. Remapping to the same folder keeps them.
    /// </summary>
    internal void UpdateLibraryMapping(SFolder libraryBookFolder) {
      if (!(this.libraryBookFolder.IsNull) && !(this.libraryBookFolder.SameAs(libraryBookFolder))) ClearLibraryMapping();
      this.libraryBookFolder = libraryBookFolder;
    }

    internal void ClearLibraryMapping() {
      libraryBookFolder = default;
      libraryBookManifest = default;
      libraryBookMetadata = default;
      libraryMarks = default;
    }

    /// <summary>
    /// Compares times in 5-second buckets, and a negative result means the library copy is newer.
    /// It then queues a reload of whichever of BookMetadata.json and Marks.json the caller is not
    /// already handling. Both requests are fire-and-forget.
    /// </summary>
    internal async Task DetectChangesFromOtherDevicesAsync(string targetFileName, ALibrary library) {
      // detect changes - we cannot open a synchronizing session despite the fact that some changes might not be detected
      DateTime libraryTimeStamp = await GetTimeStampAsync(false);
      if (CompareTimeModified(libraryTimeStamp, 5) < 0) {
        // refresh BookMetadata.json and Marks.json by asking sync with cloud supposedly being the truth
        if (targetFileName != "BookMetadata.json") RequestLoadCardFromLibrary.AddRequest(library, Key, libraryBookFolder, libraryTimeStamp).Forget();
        if (targetFileName != "Marks.json") RequestSaveAndSynchronizeMarks.AddRequest(library, Key, false, false).Forget();
      }
    }

    /// <summary>
    /// Uses 1-second buckets. A positive difference saves this card to the library, and a negative
    /// one loads the library copy. Marks are synchronized in either case, but only when the book is
    /// available offline. Equal buckets add no tasks.
    /// </summary>
    internal void AddSyncRequests(ALibrary library, SFolder libraryBookFolder, DateTime libraryFolderTimeStamp, List<Task<Task<bool>>> subTasks) {
      long diff = CompareTimeModified(libraryFolderTimeStamp, 1);
      if (diff != 0) {
        if (diff > 0) {
          // ongoing book is newer - send to cloud
          subTasks.Add(RequestSaveBookCardInLibrary.AddRequest(library, Key));
        } else {
          // library book is newer - load from cloud
          subTasks.Add(RequestLoadCardFromLibrary.AddRequest(library, Key, this.libraryBookFolder, libraryFolderTimeStamp));
        }
        if (IsAvailableOffLine) subTasks.Add(RequestSaveAndSynchronizeMarks.AddRequest(library, Key, false, false));
      }
    }

    //--------------------------------------------------------------------------------------------
    internal virtual async Task<DateTime> GetTimeStampAsync(bool setToTimeModified) {
      // This base version completes an empty task and reports DateTime.MinValue.
      await Task.Run(() => {
      });
      return DateTime.MinValue;
    }

    /// <summary>
    /// This base version does nothing beyond awaiting an empty task.
    /// </summary>
    internal virtual async Task TouchBookFolderAsync() {
      await Task.Run(() => {
      });
    }

    /// <summary>
    /// Both times are truncated to whole seconds and then integer-divided by the precision. The
    /// result counts buckets, not seconds. With precision 5, 12.0s and 14.9s both fall in bucket 2
    /// and give 0, while 14.9s against 15.1s gives 2 - 3 = -1.
    /// </summary>
    internal long CompareTimeModified(DateTime timeStamp, int precisionInSeconds) {
      long thisTicksInSeconds = TimeModified.Ticks / TimeSpan.TicksPerMillisecond / 1000 / precisionInSeconds;
      long remoteTicksInSeconds = timeStamp.Ticks / TimeSpan.TicksPerMillisecond / 1000 / precisionInSeconds;
      return (thisTicksInSeconds - remoteTicksInSeconds);
    }

    // necessary to curtail timestamp of local card to timestamp of folder (they may differ by milliseconds)
    // also forces subclasses to materialize library book folder mapping
    internal virtual async Task<bool> EnsureCardToLibraryMappingAsync() {
      // This base version returns false, so LoadCopyFromLibraryAsync yields null and
      // SaveInLibraryAsync throws.
      await Task.Run(() => {
      });
      return false;
    }

    /// <summary>
    /// This base version returns null text.
    /// </summary>
    internal virtual async Task<string> ReadTextFromLibraryAsync(SFile file) {
      await Task.Run(() => {
      });
      return null;
    }

    /// <summary>
    /// This base version writes nothing and reports 0 bytes.
    /// </summary>
    internal virtual async Task<ulong> WriteTextFileToLibraryAsync(string fileName, string text, ALibrary library) {
      await Task.Run(() => {
      });
      return 0;
    }

    /// <summary>
    /// This base version copies nothing and reports 0 bytes; the folder copy helpers below sum
    /// these results.
    /// </summary>
    internal virtual async Task<ulong> CopyFileToLibraryAsync(SFolder folder, string fileName, StorageFolder sourceFolder) {
      await Task.Run(() => {
      });
      return 0;
    }

    /// <summary>
    /// This base version copies nothing and reports 0 bytes.
    /// </summary>
    internal virtual async Task<ulong> CopyFileToDeviceAsync(SFolder parentFolder, SFile file, string fileName, StorageFolder targetFolder) {
      await Task.Run(() => {
      });
      return 0;
    }

    // useful both for books and marks
    internal async Task<ulong> CopyFolderItemsFromDeviceAsync(StorageFolder sourceFolder, SFolder targetFolder) {
      // Recurses through subfolders, recreating each one in the library with ReplaceExisting
      // before copying its contents. The total sums the byte counts reported by
      // CopyFileToLibraryAsync.
      ulong copiedBytes = 0;
      foreach (IStorageItem item in await sourceFolder.GetItemsAsync()) {
        if (item is StorageFolder folderInFolder) {
          SFolder childFolder = await CreateFolderAsync(targetFolder, folderInFolder.Name, CreationCollisionOption.ReplaceExisting);
          copiedBytes += await CopyFolderItemsFromDeviceAsync(folderInFolder, childFolder);
        } else {
          copiedBytes += await CopyFileToLibraryAsync(targetFolder, item.Name, sourceFolder);
        }
      }
      return copiedBytes;
    }

    internal async Task<ulong> CopyFolderFilesFromDeviceAsync(StorageFolder sourceFolder, SFolder targetFolder, string fileExtension) {
      // Copies only the top-level files; subfolders are skipped. A null extension copies every
      // file, and the match ignores case, so ".JPG" matches "cover.jpg".
      ulong copiedBytes = 0;
      foreach (IStorageItem item in await sourceFolder.GetItemsAsync()) {
        if (item is StorageFile && ((fileExtension == null) || (item.Name.ToLower().EndsWith(fileExtension.ToLower())))) {
          copiedBytes += await CopyFileToLibraryAsync(targetFolder, item.Name, sourceFolder);
        }
      }
      return copiedBytes;
    }

    /// <summary>
    /// This base version copies nothing and reports 0 bytes.
    /// </summary>
    internal virtual async Task<ulong> CopyFolderItemsFromLibraryAsync(SFolder sourceFolder, StorageFolder targetFolder) {
      await Task.Run(() => {
      });
      return 0;
    }

    /// <summary>
    /// This base version copies nothing and reports 0 bytes.
    /// </summary>
    internal virtual async Task<ulong> CopyFolderFilesFromLibraryAsync(SFolder sourceFolder, StorageFolder targetFolder, string fileExtension) {
      await Task.Run(() => {
      });
      return 0;
    }

    /// <summary>
    /// This base version returns a default folder handle.
    /// </summary>
    internal virtual async Task<SFolder> GetFolderAsync(SFolder parentFolder, string folderName) {
      await Task.Run(() => {
      });
      return default;
    }

    /// <summary>
    /// This base version returns a default file handle.
    /// </summary>
    internal virtual async Task<SFile> GetFileAsync(SFolder parentFolder, string fileName) {
      await Task.Run(() => {
      });
      return default;
    }

    /// <summary>
    /// This base version returns a default folder handle, which CopyFolderItemsFromDeviceAsync then
    /// passes on as the target.
    /// </summary>
    internal virtual async Task<SFolder> CreateFolderAsync(SFolder parentFolder, string folderName, CreationCollisionOption creationOption) {
      await Task.Run(() => {
      });
      return default;
    }

    /// <summary>
    /// This base version does nothing beyond awaiting an empty task.
    /// </summary>
    internal virtual async Task CompleteBookFolderCreationInLibraryAsync(CardTree2 cardTree, SFolder libraryBookFolder, string finalName) {
      await Task.Run(() => {
      });
    }

    /// <summary>
    /// This base version does nothing beyond awaiting an empty task.
    /// </summary>
    internal virtual async Task InvalidateBookFolderInLibraryAsync(CardTree2 cardTree, string invalidationExtension) {
      await Task.Run(() => {
      });
    }

    /// <summary>
    /// Acts only on book cards flagged WasInRecycleBin, and counts every such book, including those
    /// already tagged. The deleted category is appended at most once, in a new array one element
    /// longer. A null category array is treated as empty.
    /// </summary>
    internal static void RestoreFromLegacyRecycleBin(ACard card) {
      if (card is ABookCard book && book.WasInRecycleBin) {
        CardTree2.legacyRecycledBookCount++;
        int oldLength = book.Categories == null ? 0 : book.Categories.Length;
        bool found = false;
        for (int i = 0; i < oldLength; i++) {
          if (book.Categories[i].AsString == CategoryDeleted) {
            found = true;
            break;
          }
        }
        if (!found) {
          SValue[] newCategories = new SValue[oldLength + 1];
          if (oldLength > 0) Array.Copy(book.Categories, newCategories, oldLength);
          newCategories[oldLength] = new SValue(CategoryDeleted);
          book.Categories = newCategories;
          // The version is bumped only when the category was actually added, so tagged books are
          // not marked as changed again.
          book.IncreaseVersion();
        }
      }
    }

    /// <summary>
    /// Registers every value of the four array properties, so they are known before the card is
    /// displayed.
    /// </summary>
    internal override void CollectKnownValues() {
      AuthorsProperty.Definition.RegisterKnownValues(Authors);
      CategoriesProperty.Definition.RegisterKnownValues(Categories);
      GenresProperty.Definition.RegisterKnownValues(Genres);
      KeywordsProperty.Definition.RegisterKnownValues(Keywords);
      // the rest of properties are harvested only when displayed or sought
    }

    internal string FirstAuthor {
      get {
        // With no authors, the empty value is formatted instead, so the property never indexes
        // into an empty array.
        SValue firstAuthor = Authors == null || Authors.Length == 0 ? SValue.Empty : Authors[0];
        return HtmlBridge.OutStr(AuthorsProperty.Definition.FormatPropertyValue(firstAuthor, CombineKind.Unique, true));
      }
    }

    internal string BookCoverUrl {
      get {
        if (!IsAvailableOffLine) return "ms-appx-web:///images/Cloud.jpg";
        if (string.IsNullOrEmpty(CoverPageImage)) return "ms-appx-web:///images/Stub.jpg";
        string coverUrl = "ms-appdata:///local/library/" + Key + "/" + CoverPageImage;
        if (CoverPageImageTimestamp != DefaultCoverPageImageTimestamp) coverUrl += "?v=" + CoverPageImageTimestamp;
        return coverUrl;
      }
    }

    // card needs to show details when the cover has not been downloaded - and show a list of materials when there is no book
    internal bool MustShowDetails {
      get { return !IsAvailableOffLine || string.IsNullOrEmpty(CoverPageImage); }
    }

    /// <summary>
    /// Stores the new cover in the book's local folder and updates the cover fields. It flags the
    /// cover as not uploaded, so Write emits "iu", and it notifies the card tree. Any exception is
    /// swallowed and false is returned; a failure before the assignments leaves the fields
    /// unchanged.
    /// </summary>
    internal async Task<bool> ReplaceCoverImageAsync(CardTree2 cardTree, StorageFile coverImageFile) {
      try {
        StorageFolder bookFolder = await cardTree.Library.LibraryFolder.GetFolderAsync(Key);
        string coverImageFileName = BookFileHelper.BuildExternalCoverImageName(coverImageFile.Name);
        // scale down the image
        StorageFile scopedCoverImageFile = await Imaging.CreateScaledImageAsync(coverImageFile, bookFolder, coverImageFileName, maxOutputFileSizeInKB * 1024);
        // or copy the image as is if it is so small that it does not need to be scaled down
        if (scopedCoverImageFile == null) await coverImageFile.CopyAsync(bookFolder, coverImageFileName, NameCollisionOption.ReplaceExisting);
        CoverPageImage = coverImageFileName;
        // Whole minutes since DateTime ticks began, so two replacements in the same minute produce
        // the same value.
        CoverPageImageTimestamp = DateTime.Now.Ticks / TimeSpan.TicksPerMinute;
        CoverPageImageNotUploaded = true;
        cardTree.NotifyCardChange(this, true, true);
        return true;
      } catch (Exception) {
      }
      return false;
    }
  }
}
