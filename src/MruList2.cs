using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Foundation.Metadata;

namespace Scriptorium
{
    [MarshalingBehavior(MarshalingType.Agile)]
    [ThreadingAttribute(ThreadingModel.Both)]
    [Version(16777216u)]
    [Static(typeof(IMruListStatic), 16777216u)]
    internal sealed class MruList2 : IMruListClass
    {
        //
        // The library instance that the downloads need to be correlated with
        //
        private static ALibrary startReadingHandshakeLibrary;

        //
        // ID templates for cards in this list
        //
        private const string itemIdPrefix = "mru-";
        private const string itemCloseIdPrefix = "mru-close-";

        //
        // Core fields
        //
        private readonly ALibrary library;
        private readonly CardDeck cardDeck;

        //
        // Ordered list of the most recently used book cards
        //
        private readonly List<ACard> mruCards;

        //
        //  Constructors
        //
        internal MruList2(ALibrary library, CardDeck cardDeck)
        {
            this.library = library;
            this.cardDeck = cardDeck;
            this.mruCards = new List<ACard>();
        }

        //
        // Open book card
        //
        internal void StartReadingBook(string bookKey)
        {
            //
            // Determine if the book is in the collection and whether it is available offline or if it needs to be downloaded
            // 
            ABookCard bookCard = (ABookCard)cardDeck.Get(bookKey);
            // A key that is no longer in the card deck also prunes every MRU entry whose book is
            // gone or only in the cloud, and nothing is opened.
            if (bookCard == null)
            {
                RemoveBooksNotAvailableOffline();
                return;
            }
            if (bookCard.IsAvailableOffLine)
            {
                // 
                // Insert in top position in MRU and start reading it
                //
                this.AddCard(bookCard);
                HtmlBridge.Navigate(OpdsFeed2.ReadingviewPage, "{ \"bookKey\": \"" + bookKey + "\" }", true);
            }
            else
            {
                // With the book missing locally and no network there is no way to read it, so the
                // user gets a message instead of the download dialog.
                if (!NetworkConnectionStatus.UpdateStatusWithDescription())
                {
                    HtmlBridge.ShowOkMessage(LocalizationService.GetString("lib_msg_cannotRead"));
                    return;
                }

                // 
                // Ask user to confirm the download
                //
                startReadingHandshakeLibrary = this.library;
                HtmlBridge.ShowDialog("lib_msg_downloadNeeded", null, true, "btn_yes", "MruList", "startReading_DownloadBookFromLibrary", bookKey);
            }
        }

        /// <summary>
        /// Callback named in the confirmation dialog above; it reads the library from the static
        /// field, so it only works after StartReadingBook has set that field for this dialog.
        /// </summary>
        public static void StartReading_DownloadBookFromLibrary([In] string bookKey)
        {
            HtmlBridge.InStr(ref bookKey);

            //
            // The MRU list can be written into at any time, put the actual download into a background thread
            //
            startReadingHandshakeLibrary.DownloadFromLibraryAsync(new string[] { bookKey }).Forget();
        }

        //
        // Card operations
        //
        internal bool AddCard(ACard card)
        {
            //
            // Will not add the book if it is already first
            //
            int mruIndex = mruCards.IndexOf(card);
            // Index 0 means already on top: no reorder, save or redraw, and the caller gets false.
            // Index -1 means a new card, which is inserted and may push the oldest one out.
            if (mruIndex != 0)
            {
                // 
                // Remove it first if it is already in the list
                //
                if (mruIndex > 0) mruCards.RemoveAt(mruIndex);

                //
                // Insert in top position in MRU
                //
                mruCards.Insert(0, card);

                //
                // Make sure to trim list to current size
                //
                if (mruCards.Count > 20) mruCards.RemoveRange(20, mruCards.Count - 20);

                //
                // Request card deck saving
                //
                RequestSaveCardDeck.AddRequest(library).Forget();

                //
                // Show modified MRU List
                //
                UpdateView();

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Null or unknown cards are ignored, so a save and a redraw are requested only when
        /// something was actually removed.
        /// </summary>
        internal void RemoveCard(ACard card)
        {
            if (card != null)
            {
                int mruIndex = mruCards.IndexOf(card);
                if (mruIndex >= 0)
                {
                    mruCards.RemoveAt(mruIndex);

                    //
                    // Request card deck saving
                    //
                    RequestSaveCardDeck.AddRequest(library).Forget();

                    //
                    // Show modified MRU List
                    //
                    UpdateView();
                }
            }
        }


        /// <summary>
        /// Walks from the end so that RemoveAt does not shift entries that are still to be checked.
        /// It requests a save but no redraw, so callers refresh the view themselves if needed.
        /// </summary>
        internal bool RemoveBooksNotAvailableOffline()
        {
            bool removedBooks = false;

            int i = mruCards.Count;
            while (--i >= 0)
            {
                ABookCard bookCard = (ABookCard)cardDeck.Get(mruCards[i].Key);
                if (bookCard == null || !bookCard.IsAvailableOffLine)
                {
                    mruCards.RemoveAt(i);
                    removedBooks = true;
                }
            }

            if (removedBooks)
            {
                RequestSaveCardDeck.AddRequest(library).Forget();
            }

            return removedBooks;
        }

        /// <summary>
        /// Each Card is based upon the unique key, which might have changed for one or several objects, this invokes
        /// a rename of the unique key wherever the card is used
        /// </summary>
        /// <param name="oldCard"></param>
        /// <param name="newCard"></param>
        internal void RenameCardKeyForTransitionToMD5(ACard oldCard, ACard newCard)
        {
            int mruIndex = mruCards.IndexOf(oldCard);
            if (mruIndex >= 0)
            {
                mruCards[mruIndex] = newCard;
            }
        }
        

        //
        // Reading and writing of MRU List
        //
        internal void Read(JsonParser json)
        {
            List<string> mruList = new List<string>();
            json.ReadStringList(mruList);
            // Keys that no longer resolve in the card deck are dropped silently, so the order of
            // the surviving books is kept. The list is not trimmed to twenty here.
            for (int i = 0; i < mruList.Count; i++)
            {
                ACard card = this.cardDeck.Get(mruList[i]);
                if (card != null)
                {
                    mruCards.Add(card);
                }
            }
        }

        internal void Write(JsonWriter json)
        {
            json.WriteKey("mruList");
            json.WriteArrayStart();
            for (int i = 0; i < this.mruCards.Count; i++)
            {
                // Only keys are stored; Read resolves them back through the card deck.
                json.WriteArrayItemString(mruCards[i].Key);
            }
            json.WriteArrayEnd();
        }

        //
        // Display
        //
        internal void UpdateView()
        {
            StringBuilder html = new StringBuilder();
            for (int i = 0; i < this.mruCards.Count; i++)
            {
                // Every MRU card is assumed to be a book card; any other card type would throw
                // here.
                ABookCard bookCard = (ABookCard)this.mruCards[i];
                HtmlBridge.AppendHtml(html,
                    "<div id=\"{id}\" class=\"win-item\">" +
                    "<img class=\"book-image\" src=\"{coverPageImage}\" />" + 
                    "<div class=\"book-information\">" +
                    "<h4 class=\"book-title win-h4\">{title}</h4>" +
                    "<h6 class=\"book-author win-type-ellipsis win-h6\">{author}</h6>" +
                    "<div class=\"reading-progress\" data-win-control=\"Library.BookProgress\" progress=\"{progress}\"></div>" +
                    "</div>" +
                    "<div id=\"{idClose}\" class=\"close-book\"></div>" +
                    "</div>",
                    "id", itemIdPrefix + bookCard.Key,
                    "idClose", itemCloseIdPrefix + bookCard.Key,
                    "coverPageImage", bookCard.BookCoverUrl,
                    "title", bookCard.Title,
                    "author", bookCard.FirstAuthor,
                    "progress", bookCard.Progress.ToString()
                    );
            }

            HtmlBridge.InsertAdjacentHtml("MruList", "innerHtml", html.ToString());
            HtmlBridge.ProcessAll("MruList");
        }

        //
        // Input
        //
        public static void PointerClick([In] CardTree2 cardTree, [In] string itemId, [In] int button)
        {
            MruList2 mruList = cardTree.CardDeck.MruList;

            // Only button 0 is handled; other buttons do nothing.
            if (button == 0)
            {
                // The close prefix also starts with the item prefix, so it must be checked first
                // or a close click would open the book.
                if (itemId.StartsWith(itemCloseIdPrefix))
                {
                    string bookKey = itemId.Substring(itemCloseIdPrefix.Length);
                    ACard bookCard = cardTree.CardDeck.Get(bookKey);
                    if (bookCard != null)
                    {
                        AnalyticsTracker.CountCloseBook();
                        mruList.RemoveCard(bookCard);
                        return;
                    }
                }
                else if (itemId.StartsWith(itemIdPrefix))
                {
                    string bookKey = itemId.Substring(itemIdPrefix.Length);
                    mruList.StartReadingBook(bookKey);
                }
            }
        }

    }
}
