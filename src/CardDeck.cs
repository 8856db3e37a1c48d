/*
 * Holds a library's cards in a dictionary keyed by card key, together with at most one active card
 * and an MRU list that is built from the library and this deck. Read fills the deck from JSON
 * text: each entry under "dataItems" becomes a book card, the MRU list parses its own section, and
 * the active card is chosen from the saved key after every entry has been read. Write emits the
 * same three sections in the same order. Add and the removal methods lock on the deck instance,
 * and each removal also bumps the card's version and drops it from the MRU list.
 */
using System.Collections.Generic;
using System.IO;

namespace Scriptorium {
    sealed class CardDeck {

        #region Fields

        readonly Dictionary<string, ACard> cards; // ordered on ~insertion rather than sorted on key
        readonly UndoManager undoManager;

        /// <summary>
        /// Null means no card is active, in which case Write stores a null "activeDataItemKey".
        /// </summary>
        ACard activeCard;

        readonly MruList2 mruList;

        #endregion

        internal CardDeck(ALibrary library, UndoManager undoManager) {
            this.cards = new Dictionary<string, ACard>();
            this.ActiveCard = null;
            this.undoManager = undoManager;
            // The MRU list is created last and receives this deck, so the card dictionary already
            // exists when it is constructed.
            this.mruList = new MruList2(library, this);
        }

        #region Read/Write

        internal void Read(ALibrary library, string cardDeckText) {
            JsonParser json = new JsonParser(new StringReader(cardDeckText));

            if (json.ReadObjectStart()) {
                string activeCardKey = null;

                do {
                    switch (json.ReadKeyName()) {
                        // main
                        case "dataItems":
                            if (json.ReadObjectStart()) {
                                do {
                                    string key = json.ReadKeyName();
                                    ABookCard card = ABookCard.CreateBookCard(library, key);
                                    // Keys that pass IsTimeLoadedKey are also read as C# ticks and
                                    // stored as the card's load time.
                                    if (BookFileHelper.IsTimeLoadedKey(key)) {
                                        card.SetTimeLoaded(ATimeProperty.GetTimeFromCSharpTicks(key));
                                    }
                                    // Only cards whose Read returns true are added and then
                                    // restored from the legacy recycle bin; any other entry is
                                    // dropped.
                                    if (card.Read(json)) {
                                        Add(card);
                                        ABookCard.RestoreFromLegacyRecycleBin(card);
                                    }
                                }
                                while (json.ReadComma());
                            }
                            json.ReadObjectEnd();
                            break;
                        case "mruList":
                            mruList.Read(json);
                            break;
                        case "activeDataItemKey":
                            activeCardKey = json.ReadStringOrNull();
                            break;
                        // The debug value is read and discarded.
                        case "debug":
                            json.ReadString();
                            break;
                        default:
                            // An unknown key is counted as an error, and its value is skipped so
                            // that parsing can go on with the next key.
                            AnalyticsTracker.CountError(133);
                            json.ReadValue();
                            break;
                    }
                }
                while (json.ReadComma());

                // The key is resolved after the loop, so it matches whether it appeared before or
                // after "dataItems". A null or unmatched key leaves the current active card
                // unchanged.
                ACard activeCard;
                if (activeCardKey != null && cards.TryGetValue(activeCardKey, out activeCard)) {
                    this.activeCard = activeCard;
                }
            }
            json.ReadObjectEnd();
        }

        internal void Write(JsonWriter json) {
            json.WriteObjectStart();
            json.WriteKey("dataItems");
            json.WriteObjectStart();
            // The lock covers only the enumeration of cards; the MRU list and the active key are
            // written outside it.
            lock (this) {
                foreach (KeyValuePair<string, ACard> kvp in cards) {
                    json.WriteKey(kvp.Key);
                    kvp.Value.Write(json);
                }
            }
            json.WriteObjectEnd();
            mruList.Write(json);

            // only one card can be active
            if (activeCard != null) {
                json.WriteStringValue("activeDataItemKey", activeCard.Key);
            } else {
                json.WriteNullValue("activeDataItemKey");
            }
            json.WriteObjectEnd();
        }

        #endregion

        #region Access

        internal int Count {
            get { return cards.Count; }
        }

        internal ACard ActiveCard {
            get { return activeCard; }
            set { activeCard = value; }
        }

        /// <summary>
        /// The loop is deferred, so the dictionary is read when the caller enumerates, in its
        /// enumeration order, not when the property is read.
        /// </summary>
        internal IEnumerable<ACard> Cards {
            get {
                foreach (ACard book in cards.Values) {
                    yield return book;
                }
            }
        }

        #endregion

        #region Change tracking

        internal ACard Get(string key) {

            // A null key returns null instead of reaching TryGetValue, which would throw on it. A
            // missing key also returns null.
            if (key != null && cards.TryGetValue(key, out ACard value)) {
                return value;
            }
            return null;
        }

        internal void Add(ACard card) {
            lock (this) {
                // Assigning through the indexer replaces any card already stored under the same
                // key instead of throwing.
                this.cards[card.Key] = card;
            }
        }

        /// <summary>
        /// The caller must already hold the lock. A card whose key is absent still gets its version
        /// increased and is still passed to the MRU list.
        /// </summary>
        void RemovePrivate(ACard card) {
            card.IncreaseVersion();
            this.cards.Remove(card.Key);
            mruList.RemoveCard(card);
        }

        internal void RemoveCard(ACard card) {
            lock (this) {
                RemovePrivate(card);
            }
        }

        internal void RemoveCards(IEnumerable<ACard> cards) {
            // A null sequence is ignored, and all the removals run under a single lock.
            if (cards != null) {
                lock (this) {
                    foreach (ACard c in cards) {
                        RemovePrivate(c);
                    }
                }
            }
        }

        #endregion

        #region Bug fixing

        /// <summary>
        /// If oldKey is absent, nothing changes. When newKey is already taken, the renamed card is
        /// not put back into the dictionary; the existing card keeps newKey, and both cards go to
        /// the MRU list.
        /// </summary>
        internal void RenameBookKey(string oldKey, string newKey) {
            ACard card = null;

            // card to update
            if (cards.TryGetValue(oldKey, out card)) {
                cards.Remove(oldKey);

                card.SetMd5Key(newKey);

                // old card with the same name
                if (!cards.TryGetValue(newKey, out ACard oldCard)) {
                    // card with value newKey is not present - no conflict, so just add now
                    cards.Add(newKey, card);
                } else {
                    // card with value newKey is here, so let the MRU list resolve the conflict
                    this.MruList.RenameCardKeyForTransitionToMD5(card, oldCard);
                }
            }
        }

        #endregion

        internal MruList2 MruList {
            get { return mruList; }
        }
    }
}
