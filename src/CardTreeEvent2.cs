/*
 * Describes one card-tree event, identified by a type string, together with the data for its kind.
 * Each constructor fills only the fields for its kind: cloud deletions, sync failures with an
 * error code, the cards changed by undo or redo, or the source and target groups of a folder
 * change. Fields that a constructor does not fill stay null. The public getters expose these
 * values, passing the type through HtmlBridge.OutStr on every read and the error code once at
 * construction.
 */
using System.Collections.Generic;

namespace Scriptorium {
    sealed class CardTreeEvent2 : ICardTreeEventClass {
        /// <summary>
        /// Fixed type names to pass as the type argument of the constructors.
        /// </summary>
        public static string DataChange { get { return "datachange"; } }
        public static string BeforeFolderChange { get { return "beforeFolderChange"; } }
        public static string AfterFolderChange { get { return "afterFolderChange"; } }
        public static string AfterUndoRedo { get { return "afterUndoRedo"; } }
        public static string LibraryDeletionNotification { get { return "libraryDeletionNotification"; } }
        public static string LibraryCrashNotification { get { return "libraryCrashNotification"; } }
        public static string LibrarySyncErrorNotification { get { return "librarySyncErrorNotification"; } }
        public static string LibraryOverflowNotification { get { return "libraryOverflowNotification"; } }
        public static string LibraryThrottledNotification { get { return "libraryThrottledNotification"; } }

        readonly string type;
        readonly string errorCode;

        readonly string[] bookKeysDeletedOnCloud;
        readonly string[] bookKeysFailedToDownload;
        readonly string[] bookKeysFailedToUpload;
        readonly string[] bookKeysFailedToSyncMarks;
        readonly string[] bookKeysFailedToSync;

        /// <summary>
        /// Maps each affected card to its changed properties; only the undo/redo constructor sets
        /// it.
        /// </summary>
        internal readonly Dictionary<ACard, List<AProperty>> BookCardsAffectedByUndoRedo;

        /// <summary>
        /// Set only by the folder-change constructor.
        /// </summary>
        internal readonly CardGroup from;
        internal readonly CardGroup to;

        public string Type { get { return HtmlBridge.OutStr(type); } }
        public string ErrorCode { get { return errorCode; } }

        public string[] BookKeysDeletedOnCloud { get { return bookKeysDeletedOnCloud; } }
        public string[] BookKeysFailedToDownload { get { return bookKeysFailedToDownload; } }
        public string[] BookKeysFailedToUpload { get { return bookKeysFailedToUpload; } }
        public string[] BookKeysFailedToSyncMarks { get { return bookKeysFailedToSyncMarks; } }
        public string[] BookKeysFailedToSync { get { return bookKeysFailedToSync; } }

        /// <summary>
        /// Leaves every field null; Type then returns HtmlBridge.OutStr(null).
        /// </summary>
        public CardTreeEvent2() {}

        internal CardTreeEvent2(string type) {
            this.type = type;
        }

        internal CardTreeEvent2(string type, string[] bookKeysDeletedOnCloud) {
            this.type = type;
            this.bookKeysDeletedOnCloud = bookKeysDeletedOnCloud;
        }

        internal CardTreeEvent2(
            string type,
            string errorCode,
            string[] bookKeysFailedToDownload,
            string[] bookKeysFailedToUpload,
            string[] bookKeysFailedToSyncMarks,
            string[] bookKeysFailedToSync
        ) {
            this.type = type;
            this.errorCode = HtmlBridge.OutStr(errorCode);
            this.bookKeysFailedToDownload = bookKeysFailedToDownload;
            this.bookKeysFailedToUpload = bookKeysFailedToUpload;
            this.bookKeysFailedToSyncMarks = bookKeysFailedToSyncMarks;
            this.bookKeysFailedToSync = bookKeysFailedToSync;
        }

        internal CardTreeEvent2(
            string type,
            Dictionary<ACard, List<AProperty>> bookCardsAffectedByUndoRedo
        ) {
            this.type = type;
            this.BookCardsAffectedByUndoRedo = bookCardsAffectedByUndoRedo;
        }

        /// <summary>
        /// Produces one key per affected card in dictionary order; for example, two cards with
        /// three changed properties each give an array of two keys. The property dereferences the
        /// dictionary, so it works only on events built with the undo/redo constructor.
        /// </summary>
        public string[] DataItemsAffectedByUndoRedo {
            get {
                string[] results = new string[BookCardsAffectedByUndoRedo.Count];
                int resultsIndex = 0;
                foreach (var kvp in BookCardsAffectedByUndoRedo) {
                    results[resultsIndex++] = kvp.Key.Key;
                }
                return results;
            }
        }

        internal CardTreeEvent2(string type, CardGroup from, CardGroup to) {
            this.type = type;
            this.from = from;
            this.to = to;
        }

        /// <summary>
        /// Both properties dereference their group, so they are usable only on events created with
        /// the folder-change constructor.
        /// </summary>
        public CardTreeNodeWrap2 From { get { return from.Wrap; } }
        public CardTreeNodeWrap2 To { get { return to.Wrap; } }
    }
}
