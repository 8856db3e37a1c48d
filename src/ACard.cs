/*
 * Defines the per-item card model and the wrapper that exposes it to script. Each ACard creates
 * one CardWrapper in its constructor and keeps it in the readonly Wrap field, so the same card
 * always hands out the same wrapper object. CardWrapper forwards book queries to the card viewed
 * as ABookCard and mark queries to MarkCollection. Strings coming from script pass through
 * HtmlBridge.InStr and strings going back pass through HtmlBridge.OutStr. ACard holds the key, the
 * load and modification times and a bit set of status flags from which CloudStatus is derived,
 * while subclasses supply JSON reading and writing.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;

namespace Scriptorium
{
    // A CardWrapper is just a thin wrapper around an ACard.
    // Importantly, it is "weakly" stable because while the underlying ACard might 
    // change, the CardWrapper will always persist and refer to the latest value of that card. 
    // This means that there is no need to call the Wrap method in order to get changes 
    // to an ACard that is already wrapped.
    //
    // It is not quite the same as WeakReference, because the underlying value is actually 
    // held strongly. However, the value is only sometimes present, whereas in WeakReference 
    // it is always present. Hence we can refer to CardWrappers in JavaScript without fearing 
    // that the underlying value will be GC-ed.
    public sealed class CardWrapper : ICardWrapClass
    {
        /// <summary>
        /// Set only by the internal constructor. Changes to the card reach script because they
        /// mutate this same instance, for example through CopyPropertiesFrom or SetMd5Key.
        /// </summary>
        private ACard card;
        /// <summary>
        /// Leaves card null; only the internal constructor, which ACard calls, attaches a card.
        /// </summary>
        public CardWrapper() { }
        internal CardWrapper(ACard card) { this.card = card; }
        /// <summary>
        /// Null when the wrapped card is not an ABookCard. The book and mark-collection members
        /// below use it without a check, so they expect to be called on a book's wrapper.
        /// </summary>
        internal ABookCard BookCard { get { return card as ABookCard; } }
        /// <summary>
        /// Null unless the wrapped card is a MarkCard. SetNote, SetStyle, DeleteMarkAsync and the
        /// per-mark text methods read it from the mark wrapper they are given.
        /// </summary>
        internal MarkCard MarkCard { get { return card as MarkCard; } }

        /// <summary>
        /// Key goes through HtmlBridge.OutStr like every other string returned to script.
        /// </summary>
        public string Key { get { return HtmlBridge.OutStr(card.Key); } }
        public bool MustShowDetails { get { return BookCard.MustShowDetails; } }
        public string FirstAuthor { get { return BookCard.FirstAuthor; } }
        public string BookCoverUrl { get { return BookCard.BookCoverUrl; } }
        public bool WasUploadedToCloud { get { return BookCard.WasUploadedToCloud; } }
        public bool UnauthorizedBook { get { return BookCard.UnauthorizedBook; } }
        public bool IsAvailableOffLine { get { return BookCard.IsAvailableOffLine; } }
        public bool HasSyncErrors { get { return BookCard.HasSyncErrors; } }

        /// <summary>
        /// AsyncInfo.Run turns the Task into a WinRT async operation so script can await it.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<bool> ReplaceCoverImageAsync(CardTree2 cardTree, Windows.Storage.StorageFile coverImageFile)
        {
            return AsyncInfo.Run(async (ct) => { return await BookCard.ReplaceCoverImageAsync(cardTree, coverImageFile); });
        }

        /// <summary>
        /// Delegates to MarkCollection, using the library folder taken from cardTree.
        /// </summary>
        public Windows.Foundation.IAsyncAction EnsureMarksLoadedAsync(CardTree2 cardTree, [ReadOnlyArray] string[] sections)
        {
            return AsyncInfo.Run(async (ct) => { await MarkCollection.EnsureMarksLoadedAsync(cardTree.Library.LibraryFolder, BookCard, sections); });
        }

        /// <summary>
        /// All four strings are converted from their script form before use. A null result from
        /// MarkCollection.CreateMark is returned as null rather than as a wrapper.
        /// </summary>
        public CardWrapper CreateMark(CardTree2 cardTree, string bookref, string markStyle, string quote, string note)
        {
            HtmlBridge.InStr(ref bookref, ref markStyle, ref quote, ref note);
            var markCard = MarkCollection.CreateMark(cardTree, BookCard, bookref, markStyle, quote, note);
            return (markCard != null) ? markCard.Wrap : null;
        }

        public Windows.Foundation.IAsyncAction DeleteMarkAsync(CardTree2 cardTree, CardWrapper mark)
        {
            return AsyncInfo.Run(async (ct) => { await MarkCollection.DeleteMarkAsync(cardTree, BookCard, mark.MarkCard); });
        }

        public bool HasMarks { get { return MarkCollection.HasMarks(BookCard.Marks); } }
        /// <summary>
        /// Reports 0 when the book has no Marks list.
        /// </summary>
        public int MarkCount { get { return (BookCard.Marks != null) ? BookCard.Marks.Count : 0; } }

        public CardWrapper[] GetSectionMarks(string sectionName)
        {
            HtmlBridge.InStr(ref sectionName);
            return MarkCollection.GetSectionMarks(BookCard, sectionName);
        }

        public CardWrapper GetMarkByIndex(int index)
        {
            return MarkCollection.GetMarkByIndex(BookCard, index).Wrap;
        }

        public CardWrapper GetMarkById(long markId)
        {
            var markCard = MarkCollection.GetMarkById(BookCard, markId);
            return (markCard != null) ? markCard.Wrap : null;
        }

        /// <summary>
        /// Converts the bookref from script form, then returns the wrapper of the mark that
        /// MarkCollection picks, or null when it finds none.
        /// </summary>
        public CardWrapper GetMarkClosestToRange(string rangeBookref, bool ignoreBookmarks)
        {
            HtmlBridge.InStr(ref rangeBookref);
            var markCard = MarkCollection.GetMarkClosestToRange(BookCard, rangeBookref, ignoreBookmarks);
            return (markCard != null) ? markCard.Wrap : null;
        }

        public CardWrapper GetOverlappingMark(string bookref)
        {
            HtmlBridge.InStr(ref bookref);
            var markCard = MarkCollection.GetOverlappingMark(BookCard, bookref);
            return (markCard != null) ? markCard.Wrap : null;
        }

        public CardWrapper[] GetMarksStartingInRange(string rangeBookref, bool bookmarks)
        {
            HtmlBridge.InStr(ref rangeBookref);
            return MarkCollection.GetMarksStartingInRange(BookCard, rangeBookref, bookmarks);
        }
        
        public string GetMarksPlainText() { return HtmlBridge.OutStr(MarkCollection.GetMarksPlainText(BookCard)); }
        public string GetMarksHtml() { return HtmlBridge.OutStr(MarkCollection.GetMarksHtml(BookCard)); }

        /// <summary>
        /// mark must be a mark wrapper and this must be its book's wrapper; withBookInfo is passed
        /// through unchanged to MarkCard.
        /// </summary>
        public string GetMarkPlainText(CardWrapper mark, bool withBookInfo) { return HtmlBridge.OutStr(mark.MarkCard.GetMarkPlainText(BookCard, withBookInfo)); }
        public string GetMarkHtml(CardWrapper mark, bool withBookInfo) { return HtmlBridge.OutStr(mark.MarkCard.GetMarkHtml(BookCard, withBookInfo)); }
        public string GetMarksFlyoutHtml() { return HtmlBridge.OutStr(MarkCollection.GetMarksFlyoutHtml(BookCard)); }

        /// <summary>
        /// The mark getters below return 0, false or HtmlBridge.OutStr(null) when the wrapped card
        /// is not a MarkCard, so they can be read on any wrapper.
        /// </summary>
        public long MarkId { get { return (this.card is MarkCard) ? ((MarkCard)this.card).MarkId : 0; } }
        public string Bookref { get { return (this.card is MarkCard) ? HtmlBridge.OutStr(((MarkCard)this.card).Bookref) : HtmlBridge.OutStr(null); } }
        public string Quote { get { return (this.card is MarkCard) ? HtmlBridge.OutStr(((MarkCard)this.card).Quote) : HtmlBridge.OutStr(null); } }
        public string Note { get { return (this.card is MarkCard) ? HtmlBridge.OutStr(((MarkCard)this.card).Note) : HtmlBridge.OutStr(null); } }

        /// <summary>
        /// markCollection is the wrapper of the book that owns this mark, and its key selects which
        /// book's marks are queued for saving and synchronization. A deleted mark is left unchanged
        /// and nothing is queued.
        /// </summary>
        public void SetNote(string value, CardWrapper markCollection, CardTree2 cardTree)
        {
            HtmlBridge.InStr(ref value);
            if (!this.IsDeleted)
            {
                this.MarkCard.Note = value;
                RequestSaveAndSynchronizeMarks.AddRequest(cardTree.Library, markCollection.BookCard.Key, true, false);
            }
        }

        public string Style { get { return (this.card is MarkCard) ? HtmlBridge.OutStr(((MarkCard)this.card).Style) : HtmlBridge.OutStr(null); } }

        /// <summary>
        /// Like SetNote, queues a save-and-sync request for the owning book after changing the
        /// style.
        /// </summary>
        public void SetStyle(string value, CardWrapper markCollection, CardTree2 cardTree)
        {
            HtmlBridge.InStr(ref value);
            this.MarkCard.Style = value;
            RequestSaveAndSynchronizeMarks.AddRequest(cardTree.Library, markCollection.BookCard.Key, true, false);
        }
        public bool IsDeleted { get { return (this.card is MarkCard) && ((MarkCard)this.card).IsDeleted; } }
        public bool IsNote { get { return (this.card is MarkCard) && ((MarkCard)this.card).IsNote; } }
        public bool IsBookmark { get { return (this.card is MarkCard) && ((MarkCard)this.card).IsBookmark; } }
        public bool IsHighlight { get { return (this.card is MarkCard) && ((MarkCard)this.card).IsHighlight; } }
    }

    // ACards are the discrete stateful objects of which there is one instance for each book, actor, or any other data item.
    internal abstract class ACard
    {
        // A BookCard may be in one of these cloud states:
        //
        // 1. Normal: available offline, uploaded to the cloud and without sync errors.
        // 2. Not available offline; it exists only in the cloud.
        // 3. Not yet uploaded to the cloud.
        // 4. Book has sync errors and is not synchronized.
        // 5. Book is not authorized.
        //

        internal const string bookStatus_Normal = "";
        /// <summary>
        /// CloudStatus returns one of these strings, one for each state listed above.
        /// </summary>
        internal const string bookStatus_CloudOnly = "sync-cloud-only";
        internal const string bookStatus_NotUploaded = "sync-not-uploaded";
        internal const string bookStatus_NotSynced = "sync-not-synced";
        internal const string bookStatus_UnauthorizedBook = "sync-unauthorizedBook";

        /// <summary>
        /// Created once in the constructor and never replaced, so a card and its wrapper stay
        /// paired for the card's lifetime.
        /// </summary>
        internal readonly CardWrapper Wrap;
        protected string key;
        protected DateTime timeLoaded;
        private DateTime timeModified;
        /// <summary>
        /// Packs the boolean status properties into one field; StatusFlagsEnum gives the bit
        /// layout.
        /// </summary>
        private StatusFlagsEnum StatusFlags;
        internal abstract bool Read(JsonParser json);
        internal abstract void Write(JsonWriter json);
        internal abstract void CollectKnownValues();

        /// <summary>
        /// The wrapper is created in the base constructor, which runs before any subclass
        /// constructor body, so Wrap is never null.
        /// </summary>
        internal ACard(string key)
        {
            this.key = key;
            this.Wrap = new CardWrapper(this);
        }

        /// <summary>
        /// Copies the key and load time from another card and advances the modification time,
        /// returning whether anything differed. The modification time only moves forward: if
        /// timeModified, rounded to milliseconds, is not later than the stored value, the stored
        /// value stays and does not count as a change. Overrides can add their own properties to
        /// the comparison.
        /// </summary>
        internal virtual bool CopyPropertiesFrom(ACard that, DateTime timeModified)
        {
            bool changed = false;
            if (this.Key != that.Key)
            {
                this.key = that.key;
                changed = true;
            }
            if (this.timeLoaded != that.timeLoaded)
            {
                changed = true;
                this.timeLoaded = that.timeLoaded;
            }

            if (this.SetTimeModified(timeModified, false))
            {
                changed = true;
            }

            return changed;
        }

        [Flags]
        private enum StatusFlagsEnum
        {
            Empty = 0,
            IsAvailableOffLine = 1 << 0,
            WasInRecycleBin = 1 << 1,
            IsFoundOnDevice = 1 << 2,
            IsFoundOnCloud = 1 << 3,
            WasUploadedToCloud = 1 << 4,
            UnauthorizedBook = 1 << 5,

            CoverPageImageNotUploaded = 1 << 6,

            SyncError_SaveBookCard = 1 << 8,
            SyncError_UploadBook = 1 << 9,
            SyncError_DownloadBook = 1 << 10,
            SyncError_SyncMarks = 1 << 11,
            SyncError_SyncBookCard = 1 << 12,
            SyncError_UpdateBookCard = 1 << 13,

            /// <summary>
            /// 0x3F00 sets bits 8 through 13, which are exactly the six SyncError flags.
            /// HasSyncErrors and ClearSyncErrors therefore test and clear all of them and leave
            /// bits 0 to 6 untouched.
            /// </summary>
            SyncErrors = 0x3F00
        }

        internal string Key { get { return key; } }
        /// <summary>
        /// Replaces the key in place. The wrapper still points at this card, so script sees the new
        /// Key on its next read.
        /// </summary>
        internal void SetMd5Key(string key)
        {
            this.key = key;
        }
        /// <summary>
        /// Version is the modification time in ticks, so a later modification time gives a larger
        /// version.
        /// </summary>
        internal long Version { get { return this.timeModified.Ticks; } }
        /// <summary>
        /// Uses the current local time. A second call within the same millisecond leaves the
        /// version unchanged, because the rounded time is not later than the stored one.
        /// </summary>
        internal void IncreaseVersion() { SetTimeModified(DateTime.Now, false); }
        internal DateTime TimeModified { get { return this.timeModified; } }

        internal void SetTimeLoaded(DateTime value)
        {
            // Truncates to whole milliseconds. For example, 12,345,678 ticks becomes 12,345,678 /
            // 10,000 * 10,000 = 12,340,000 ticks, which matches the rounding in SetTimeModified.
            this.timeLoaded = new DateTime(value.Ticks / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond);
        }

        /// <summary>
        /// Rounds to milliseconds the same way as SetTimeLoaded. The value is accepted only if it
        /// is later than the stored time, and the method returns whether the stored time changed.
        /// </summary>
        protected bool SetTimeModified(DateTime value, bool timeBackPossible)
        {
            DateTime dtmNew = new DateTime(value.Ticks / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond);
            if (dtmNew > this.timeModified)
            {
                this.timeModified = dtmNew;
                return true;
            }
            return false;
        }
        
        internal DateTime TimeLoaded { get { return this.timeLoaded; } }

        internal string CloudStatus
        {
            // The checks run in priority order, and only the first matching state is reported. A
            // book that is unauthorized and also has upload errors reports sync-unauthorizedBook,
            // and a book that is both cloud-only and not uploaded reports sync-cloud-only.
            get
            {
                if (this.UnauthorizedBook)
                    return bookStatus_UnauthorizedBook;
                if (this.HasSyncErrors)
                    return bookStatus_NotSynced;
                if (!this.IsAvailableOffLine)
                    return bookStatus_CloudOnly;
                if (!this.WasUploadedToCloud)
                    return bookStatus_NotUploaded;
                return bookStatus_Normal;
            }
        }

        /// <summary>
        /// Each of these properties sets or clears one bit of StatusFlags and leaves the other bits
        /// as they were.
        /// </summary>
        internal bool IsAvailableOffLine { get { return (this.StatusFlags & StatusFlagsEnum.IsAvailableOffLine) != 0; } set { if (value) this.StatusFlags |= StatusFlagsEnum.IsAvailableOffLine; else this.StatusFlags &= ~StatusFlagsEnum.IsAvailableOffLine; } }
        internal bool WasUploadedToCloud { get { return (this.StatusFlags & StatusFlagsEnum.WasUploadedToCloud) != 0; } set { if (value) this.StatusFlags |= StatusFlagsEnum.WasUploadedToCloud; else this.StatusFlags &= ~StatusFlagsEnum.WasUploadedToCloud; } }
        internal bool UnauthorizedBook { get { return (this.StatusFlags & StatusFlagsEnum.UnauthorizedBook) != 0; } set { if (value) this.StatusFlags |= StatusFlagsEnum.UnauthorizedBook; else this.StatusFlags &= ~StatusFlagsEnum.UnauthorizedBook; } }
        internal bool CoverPageImageNotUploaded { get { return (this.StatusFlags & StatusFlagsEnum.CoverPageImageNotUploaded) != 0; } set { if (value) this.StatusFlags |= StatusFlagsEnum.CoverPageImageNotUploaded; else this.StatusFlags &= ~StatusFlagsEnum.CoverPageImageNotUploaded; } }

        internal bool WasInRecycleBin { get { return (this.StatusFlags & StatusFlagsEnum.WasInRecycleBin) != 0; } set { if (value) this.StatusFlags |= StatusFlagsEnum.WasInRecycleBin; else this.StatusFlags &= ~StatusFlagsEnum.WasInRecycleBin; } }
        internal bool IsFoundOnDevice { get { return (this.StatusFlags & StatusFlagsEnum.IsFoundOnDevice) != 0; } set { if (value) this.StatusFlags |= StatusFlagsEnum.IsFoundOnDevice; else this.StatusFlags &= ~StatusFlagsEnum.IsFoundOnDevice; } }
        internal bool IsFoundOnCloud { get { return (this.StatusFlags & StatusFlagsEnum.IsFoundOnCloud) != 0; } set { if (value) this.StatusFlags |= StatusFlagsEnum.IsFoundOnCloud; else this.StatusFlags &= ~StatusFlagsEnum.IsFoundOnCloud; } }

        internal bool SyncError_SaveBookCard { get { return (this.StatusFlags & StatusFlagsEnum.SyncError_SaveBookCard) != 0; } set { if (value) this.StatusFlags |= StatusFlagsEnum.SyncError_SaveBookCard; else this.StatusFlags &= ~StatusFlagsEnum.SyncError_SaveBookCard; } }
        internal bool SyncError_UploadBook { get { return (this.StatusFlags & StatusFlagsEnum.SyncError_UploadBook) != 0; } set { if (value) this.StatusFlags |= StatusFlagsEnum.SyncError_UploadBook; else this.StatusFlags &= ~StatusFlagsEnum.SyncError_UploadBook; } }
        internal bool SyncError_DownloadBook { get { return (this.StatusFlags & StatusFlagsEnum.SyncError_DownloadBook) != 0; } set { if (value) this.StatusFlags |= StatusFlagsEnum.SyncError_DownloadBook; else this.StatusFlags &= ~StatusFlagsEnum.SyncError_DownloadBook; } }
        internal bool SyncError_SyncMarks { get { return (this.StatusFlags & StatusFlagsEnum.SyncError_SyncMarks) != 0; } set { if (value) this.StatusFlags |= StatusFlagsEnum.SyncError_SyncMarks; else this.StatusFlags &= ~StatusFlagsEnum.SyncError_SyncMarks; } }
        internal bool SyncError_SyncBookCard { get { return (this.StatusFlags & StatusFlagsEnum.SyncError_SyncBookCard) != 0; } set { if (value) this.StatusFlags |= StatusFlagsEnum.SyncError_SyncBookCard; else this.StatusFlags &= ~StatusFlagsEnum.SyncError_SyncBookCard; } }
        internal bool SyncError_UpdateBookCard { get { return (this.StatusFlags & StatusFlagsEnum.SyncError_UpdateBookCard) != 0; } set { if (value) this.StatusFlags |= StatusFlagsEnum.SyncError_UpdateBookCard; else this.StatusFlags &= ~StatusFlagsEnum.SyncError_UpdateBookCard; } }

        /// <summary>
        /// True if any of the six SyncError bits is set.
        /// </summary>
        internal bool HasSyncErrors { get { return (this.StatusFlags & StatusFlagsEnum.SyncErrors) != 0; } }
        
        internal void ClearSyncErrors()
        {
            this.StatusFlags &= ~StatusFlagsEnum.SyncErrors;
        }

        /// <summary>
        /// Consumes a property shared by all cards and returns true. It returns false without
        /// reading anything, so the subclass's Read can handle that name.
        /// </summary>
        protected bool ReadBasePropertyValue(JsonParser json, string propertyName)
        {
            switch (propertyName)
            {
                // The value is read only to move the parser past it and is then discarded.
                case "V":
                    json.ReadInt();
                    return true;

                // The presence of R marks the card as having been in the recycle bin, and its date
                // value is read and discarded. This case treats the card as an ABookCard.
                case "R":
                    json.ReadDateTime();
                    ((ABookCard)this).WasInRecycleBin = true;
                    return true;

                case "d":
                    // Stored as read, without the millisecond rounding that SetTimeLoaded applies.
                    this.timeLoaded = json.ReadDateTime();
                    return true;

                case "dm":
                    // Assigned directly, bypassing the forward-only rule of SetTimeModified, so a
                    // loaded time can be earlier than the current one.
                    this.timeModified = json.ReadDateTime();
                    return true;

                default:
                    return false;
            }
        }

    }
}
