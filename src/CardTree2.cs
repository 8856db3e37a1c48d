/*
 * Keeps a deck of book cards arranged in a tree of card groups, where the query supplies one rule
 * per depth, and it tracks which group the user is viewing. Most public members are thin wrappers
 * for WinRT callers: they pass incoming strings and arrays through HtmlBridge, then either read or
 * write card properties through Schema, or wrap a library task with AsyncInfo.Run. Edits are built
 * as PropertyChangeRecord lists, recorded in the undo manager and played onto the card.
 * NotifyCardChange then re-deals the card into the tree under a lock on the deck, queues save
 * requests and fires DataChange. Any change to the query rebuilds the whole tree: ClearTree first,
 * then ReorderAllCards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Foundation;

namespace Scriptorium
{
	/// <summary>
	/// The tree and the current group are rebuilt in place whenever the query changes, so wraps
	/// handed out earlier can point at groups that are no longer under rootGroup. IsInTree checks
	/// for that case.
	/// </summary>
	public sealed class CardTree2
	{

		#region constants

		/// <summary>
		/// Set only by the constructor to one of two backends and readonly after that.
		/// InitializeForTestAutomation cancels its pending requests but keeps the same instance.
		/// </summary>
		internal readonly ALibrary Library;

		/// <summary>
		/// Names of the cached deck, the cached tree and the per-book JSON files. Because they are
		/// internal const, every use inside the assembly is compiled with these literal values.
		/// </summary>
		internal const string CardDeckCacheFileName = "LibraryMetadata.json";
		internal const string CardTreeCacheFileName = "LibraryFolderTree.json";
		internal const string BookCardFileName = "BookMetadata.json";
		internal const string BookManifestFileName = "BookManifest.json";
		internal const string BookLayoutFileName = "BookLayout.json";
		internal const string MarksFileName = "Marks.json";
		internal const string LibrarySynchrnizationRequest = "LibrarySynchronizationRequest";
		internal const string DefaultLibraryFolderName = "BookBazaarLibrary";

		/// <summary>
		/// Created in the constructor with a fixed list of event names. Every Fire method and every
		/// FireEvent call below uses names from that same list.
		/// </summary>
		private EventSource eventSource;

		/// <summary>
		/// defaultQuery stays untouched. query is a clone that SetProperty, SetSort and SetGrouping
		/// change, so edits never leak back into the default.
		/// </summary>
		private Query defaultQuery;
		private Query query;
		/// <summary>
		/// currentGroup always lies somewhere under rootGroup. ClearTree resets both together, so
		/// after any rebuild the view is back at the root.
		/// </summary>
		private CardGroup rootGroup;
		private CardGroup currentGroup;
		private CardDeck cardDeck;
		private UndoManager undoManager;

		/// <summary>
		/// Wraps of nodes dropped from the tree that had an HTML element. They are held here until
		/// ExtractPurgedNodes hands them out and empties the list.
		/// </summary>
		private List<CardTreeNodeWrap2> purgedNodes;

		private HashSet<string> openedGroups;

		/// <summary>
		/// Static, so it is shared by every CardTree2 instance. This class only exposes it through
		/// LegacyRecycledBookCount and never writes it.
		/// </summary>
		internal static int legacyRecycledBookCount = 0;

		internal bool WriteToDisk = true;

		#endregion

		#region initialization

		/// <summary>
		/// Leaves Library, query, the groups, the deck and the collections unset. On an instance
		/// built this way, only members that touch none of these can be called without a
		/// NullReferenceException.
		/// </summary>
		public CardTree2()
		{
		}

		/// <summary>
		/// The order matters. query must exist before ClearTree, because ClearTree reads
		/// query.GetRule(0). Library and undoManager must exist before the CardDeck, which takes
		/// both. purgedNodes can be created after ClearTree only because rootGroup is still null on
		/// this first call, so nothing gets purged yet.
		/// </summary>
		public CardTree2([In] StorageFolder libraryFolder)
		{

			// Make sure the string constants match the names in the library events.

			this.eventSource = new EventSource(new string[] {
				CardTreeEvent2.DataChange, CardTreeEvent2.AfterUndoRedo, CardTreeEvent2.LibraryDeletionNotification, CardTreeEvent2.LibraryCrashNotification, CardTreeEvent2.LibrarySyncErrorNotification, CardTreeEvent2.LibraryOverflowNotification, CardTreeEvent2.LibraryThrottledNotification, CardTreeEvent2.BeforeFolderChange, CardTreeEvent2.AfterFolderChange });


			// Clone so that later query edits change only the working copy.
			defaultQuery = Query.GetDefaultQuery();
			query = defaultQuery.Clone();

			// The static ALibrary.useOneDrive flag picks the backend. Both backends receive this
			// tree and the same folder.
			if (!ALibrary.useOneDrive)
			{
				Library = new DiskLibrary(this, libraryFolder);
			}
			else
			{
				Library = new OneDriveLibrary(this, libraryFolder);
			}

			undoManager = new UndoManager(this);
			cardDeck = new CardDeck(Library, undoManager);
			ClearTree();

			purgedNodes = new List<CardTreeNodeWrap2>();

			openedGroups = new HashSet<string>();


		}

		/// <summary>
		/// Cancellation is started but not awaited, so old requests may still be running while the
		/// fresh query, undo manager and deck are built. Here rootGroup is already set, so
		/// ClearTree queues the old root's rendered members as purged.
		/// </summary>
		public void InitializeForTestAutomation()
		{

			TaskExtensions.Forget(Library.CancelAllRequestsAsync(null));

			defaultQuery = Query.GetDefaultQuery();
			query = defaultQuery.Clone();

			this.undoManager = new UndoManager(this);
			cardDeck = new CardDeck(Library, undoManager);
			ClearTree();

		}

		#endregion

		#region Static Members

		/*************************************************************************/

		public string defaultLibraryFolderName
		{
			get
			{
				return DefaultLibraryFolderName;
			}
		}

		#endregion

		#region library members

		/*************************************************************************/

		/// <summary>
		/// Gets a bool indicating whether or not the application is attched to a library.
		/// </summary>
		public bool IsAttachedToLibrary
		{
			get
			{
				// Each of the following properties simply forwards to the current Library backend,
				// so their values can change as the backend's state changes.
				return Library.IsAttached;
			}
		}

		/*************************************************************************/

		public bool IsUserConsentNotGranted
		{
			get
			{
				return Library.IsUserConsentNotGranted;
			}
		}

		/*************************************************************************/

		public long LibraryStorageQuotaSize
		{
			get
			{
				return Library.LibraryStorageQuotaSize;
			}
		}

		public long LibraryStorageAvailableSize
		{
			get
			{
				return Library.LibraryStorageAvailableSize;
			}
		}

		public long LibraryStorageUploadedSize
		{
			get
			{
				return Library.LibraryStorageUploadedSize;
			}
		}

		/*************************************************************************/

		public IAsyncOperation<bool> SynchronizeNowAsync()
		{
			// ContinueWith with an async lambda yields a Task of Task<bool>. Any failed or
			// cancelled authentication, a missing access token, no connectivity, or a rejected
			// sync request all end in false. RequestSynchronizeLibrary.AddRequest also returns a
			// nested task, so it is awaited twice: first to get the inner task, then for its
			// result.
			var syncTask = Library.AuthenticateAccessToLibraryWithUserInteractionAsync().ContinueWith(async success =>
			{
				if (success.Status==TaskStatus.RanToCompletion && success.Result)
				{
					if (Library.IsAccessTokenAvailable)
					{
						if (await Library.EnsureLibraryConnectivitySilentlyAsync(false))
						{
							if (await await RequestSynchronizeLibrary.AddRequest(Library, true))
							{
								return true;
							}
						}
					}
				}
				return false;
			});

			// syncTask is already running before AsyncInfo.Run is called, so authentication starts
			// when this method is called, not when the caller awaits. The double await unwraps the
			// nested task, and the cancellation token is ignored.
			return AsyncInfo.Run(async (ct) =>
			{
				return await await syncTask;
			});
		}

		/*************************************************************************/

		public IAsyncOperation<bool> StopCurrentSynchronizationAsync()
		{
			// Hands the library's own task back. The WinRT cancellation token is not forwarded, so
			// cancelling the returned operation does not stop the library call.
			return AsyncInfo.Run((ct) =>
			{
				return Library.StopCurrentSynchronizationAsync();
			});
		}

		/*************************************************************************/

		public IAsyncOperation<bool> StopDownloadAsync()
		{
			return AsyncInfo.Run((ct) =>
			{
				return Library.StopDownloadAsync();
			});
		}

		/*************************************************************************/

		public bool IsAutomaticSynchronizationEnabled
		{
			get
			{
				return Library.IsAutomaticSynchronizationEnabled;
			}
			set
			{
				Library.IsAutomaticSynchronizationEnabled = value;
			}
		}

		public bool IsSynchronizationMeteredEnabled
		{
			get
			{
				return Library.IsSynchronizationMeteredEnabled;
			}
			set
			{
				Library.IsSynchronizationMeteredEnabled = value;
			}
		}

		public bool CanSynchronizeAutomatically
		{
			get
			{
				return Library.CanSynchronizeAutomatically;
			}
		}


		/*************************************************************************/
		public int TotalSyncRequestsCount
		{
			get
			{
				// Sums the four counters. MarksRequestsCount reports 0 while automatic sync is
				// off. For example, 2 downloads, 1 upload, 3 marks requests and no misc requests
				// with automatic sync off give 3, not 6.
				return DownloadRequestsCount + UploadRequestsCount + MarksRequestsCount + MiscRequestsCount;

			}
		}
		public static void DownloadFromLibraryConfirmed()
		{
			// Fire-and-forget: it returns before the confirmed download work finishes, and errors
			// are not reported to the caller.
			TaskExtensions.Forget(ALibrary.DownloadFromLibraryConfirmedAsync());
		}

		public int DownloadRequestsCount
		{
			get
			{
				return Library.DownloadFromLibraryRequests.Count;
			}
		}

		public int UploadRequestsCount
		{
			get
			{
				return Library.UploadToLibraryRequests.Count;
			}
		}

		public int MarksRequestsCount
		{
			get
			{
				if (!Library.CanSynchronizeAutomatically)
					return 0;
				return Library.SaveAndSynchronizeMarksRequests.Count;
			}
		}

		public int MiscRequestsCount
		{
			get
			{
				// Everything that is not a download, upload or marks request: library syncs, card
				// saves to the library, deletions and card loads.
				return Library.SynchronizeLibraryRequests.Count + Library.SaveBookCardInLibraryRequests.Count + Library.DeleteBookRequests.Count + Library.LoadCardFromLibraryRequests.Count;
			}
		}

		public int GetSyncErrorsCount([ReadOnlyArray] string[] bookKeys)
		{
			HtmlBridge.InArray(ref bookKeys);
			int errorCount = 0;
			// A null key array means the whole deck, counted under the deck lock. Every card is
			// cast to ABookCard, so any other card type would throw InvalidCastException.
			if (bookKeys == null)
			{
				lock (cardDeck)
				{
					foreach (ACard card in cardDeck.Cards)
					{
						if (((ABookCard)card).HasSyncErrors)
						{
							errorCount++;
						}
					}
				}
			}
			else
			{
				// Keys not found in the deck are skipped. A key listed twice is counted twice.
				// This branch looks up cards without taking the deck lock.
				for (int i = 0; i < bookKeys.Length; i++)
				{
					var card = (ABookCard)cardDeck.Get(bookKeys[i]);
					if (card!=null && card.HasSyncErrors)
					{
						errorCount++;
					}
				}
			}
			return errorCount;

		}
		public int GetRecentSyncErrorsCount()
		{
			return Library.recentSyncErrorCount;
		}

		public IAsyncOperation<bool> WaitPendingSyncRequestsAsync([ReadOnlyArray] string[] bookKeys)
		{
			HtmlBridge.InArray(ref bookKeys);
			return AsyncInfo.Run((ct) =>
			{
				return Library.WaitPendingSyncRequestsAsync(bookKeys);
			});
		}

		/*************************************************************************/

		public IAsyncAction AttachToLibraryAsync()
		{

			// Rough minutes estimate by integer division, taken from the deck size before
			// attaching. 25 cards give 2, and anything under 10 gives 0.
			int dataItemsCount = GetDataItemsCount();
			int syncDurationInMinutes = dataItemsCount / 10;

			// This catch sees only exceptions thrown while starting the chain. Failures inside the
			// continuation complete the task without reaching this block.
			try
			{
				// After successful authentication, a connectivity check that is allowed to attach
				// decides which message appears. SynchronizeNowAsync is started without waiting
				// and goes through authentication again. If authentication fails or is cancelled,
				// no message is shown at all.
				var attachTask = Library.AuthenticateAccessToLibraryWithUserInteractionAsync().ContinueWith(async success =>
				{
					if (success.Status==TaskStatus.RanToCompletion && success.Result)
					{
						if (await Library.EnsureLibraryConnectivitySilentlyAsync(allowLibraryAttachment: true))
						{
							TaskExtensions.Forget(this.SynchronizeNowAsync());
							HtmlBridge.ShowOkMessage("lib_msg_attachedToLibrary", syncDurationInMinutes.ToString());
						}
						else
						{
							HtmlBridge.ShowOkMessage("lib_msg_errorNotAttached");
						}
					}
				});
			}
			catch (Exception)
			{
				AnalyticsTracker.CountError(88);
				HtmlBridge.ShowOkMessage("lib_msg_errorNotAttached");
			}

			// The returned action completes at once, so callers that await it do not wait for the
			// attachment or its messages.
			return AsyncInfo.Run(async (ct) =>
			{
			});
		}

		/*************************************************************************/

		public bool DetachFromLibrary(bool allowCancellation)
		{
			return Library.DetachFromLibrary(allowCancellation);
		}

		/*************************************************************************/

		public IAsyncOperation<bool> DownloadFromLibraryAsync(string bookKey)
		{
			HtmlBridge.InStr(ref bookKey);
			// A single key is wrapped in an array because the library downloads by key array.
			var bookKeys = new string[] { bookKey };

			return AsyncInfo.Run((ct) =>
			{
				return Library.DownloadFromLibraryAsync(bookKeys);
			});
		}

		/*************************************************************************/

		public bool IsSafeToRemoveFromDevice([ReadOnlyArray] string[] bookKeys)
		{
			List<ABookCard> cachedOnDeviceCardsToRemove;
			// The list of cached cards that would be removed comes back through out and is
			// discarded here. Only the yes/no answer is returned.
			return RequestRemoveFromDevice.IsSafeToRemoveFromDevice(Library, bookKeys, false, out cachedOnDeviceCardsToRemove);
		}

		public IAsyncOperation<bool> RemoveFromDeviceAsync([ReadOnlyArray] string[] bookKeys, bool cancelPendingSyncRequests)
		{
			HtmlBridge.InArray(ref bookKeys);
			return AsyncInfo.Run((ct) =>
			{
				return RequestRemoveFromDevice.AddRequests(Library, bookKeys, cancelPendingSyncRequests);
			});
		}

		/*************************************************************************/

		public IAsyncOperation<BookManifest2> LoadDataItemSourceFileAsync(string bookCardKey)
		{
			HtmlBridge.InStr(ref bookCardKey);
			return AsyncInfo.Run(async (ct) =>
			{
				// Loads the manifest from the device copy or from the library, whichever
				// BookManifest2 finds first.
				return await BookManifest2.LoadManifestFromDeviceOrLibraryAsync(Library, bookCardKey);
			});
		}


		/*************************************************************************/

		public IAsyncOperation<StorageFile> LoadCachedDataItemsAndFolderTreeAsync()
		{
			return AsyncInfo.Run(async (ct) =>
			{
				return await Library.LoadCachedCardDeckAndCardTreeAsync();
			});
		}

		public IAsyncOperation<bool> UpdateCachedDataItemsAsync(bool ignoreCardDeckChangeTime)
		{
			return AsyncInfo.Run((ct) =>
			{
				// AddRequest returns a nested task. .Result blocks until the outer task finishes
				// and yields the inner Task<bool>, which AsyncInfo.Run then awaits as the
				// operation's result.
				return RequestUpdateCachedCardsFromDevice.AddRequest(Library, ignoreCardDeckChangeTime).Result;
			});
		}



		public static IAsyncOperation<string> DownloadBookAsync([In] string sourceUrl, [In] StorageFile sourceFile, [In] string externalCoverUrl, [In] CardTree2 cardTree, [In] StorageFolder libraryFolder, [In] StorageFolder cacheFolder)
		{

			return AsyncInfo.Run(async (ct) =>
			{
				// The only wrapper here that passes the WinRT cancellation token on, so cancelling
				// the operation can reach the download.
				return await ALibrary.DownloadBookAsync(sourceUrl, sourceFile, externalCoverUrl, cardTree, libraryFolder, cacheFolder, ct);
			});

		}

		public int GetDataItemsCount()
		{
			return cardDeck.Count;
		}

		public IAsyncAction UpdateVoiceNotesAsync(CardWrapper bookCard)
		{
			return AsyncInfo.Run(async (ct) =>
			{
				await MarkCollection.UpdateVoiceNotesAsync(this, bookCard.BookCard);
			});
		}

		public IAsyncOperation<AnalyticsResponse> ResumeApplicationAsync()
		{

			Func<System.Threading.CancellationToken, Task<AnalyticsResponse>> tr = async (ct)=>
			{
				// Periodic synchronization is ensured synchronously, before the analytics call is
				// awaited.
				Library.EnsurePeriodicSynchronization();
				return await AnalyticsTracker.ResumeActivityAsync();
			};
			return AsyncInfo.Run(tr);
		}

		public IAsyncOperation<bool> SaveStateAsync(string callerName)
		{
			HtmlBridge.InStr(ref callerName);
			return AsyncInfo.Run(async (ct) =>
			{
				return await Library.SaveStateAsync(callerName);
			});
		}


		/*************************************************************************/

		public void AddEventListener(string eventType, EventHandler<Object> handler)
		{
			// Every listener is registered under the fixed name "handler". RemoveEventListener
			// passes that same name and never uses its handler argument, so removal is keyed by
			// event type and name, not by the delegate.
			eventSource.AddEventListener(eventType, "handler", handler);
		}

		public void RemoveEventListener(string eventType, EventHandler<int> handler)
		{
			eventSource.RemoveEventListener(eventType, "handler");
		}

		/*************************************************************************/

		public void RequestDeleteBooks([ReadOnlyArray] string[] bookKeys)
		{
			HtmlBridge.InArray(ref bookKeys);
			// Fire-and-forget: the call returns before any book is deleted, and failures are not
			// reported here.
			TaskExtensions.Forget(RequestDeleteBook.AddRequests(Library, bookKeys));
		}

		public IAsyncOperation<bool> RestoreInLibraryAsync([ReadOnlyArray] string[] bookKeys)
		{
			HtmlBridge.InArray(ref bookKeys);
			return AsyncInfo.Run((ct) =>
			{
				return Library.RestoreInLibraryAsync(bookKeys);
			});
		}

		/*************************************************************************/

		public int LegacyRecycledBookCount
		{
			get
			{
				return legacyRecycledBookCount;
			}
		}

		/*************************************************************************/

		public int Depth
		{
			get
			{
				// One query rule per tree level, so this is the number of grouping levels.
				return query.Count;
			}
		}

		public CardTreeNodeWrap2 RootFolder
		{
			get
			{
				return rootGroup.Wrap;
			}
		}

		public CardTreeNodeWrap2 CurrentFolder
		{
			get
			{
				return currentGroup.Wrap;
			}
		}

		public CardTreeNodeWrap2 ParentFolder
		{
			get
			{
				// The root has no parent, so callers get null there.
				if (currentGroup.Parent != null)
				{
					return currentGroup.Parent.Wrap;
				}
				else
				{
					return null;
				}
			}

		}

		public CardTreeNodeWrap2 EnsureUndefinedSubfolder(CardTreeNodeWrap2 cardGroupWrap)
		{
			// A group at depth d holds subgroups built with rule d + 1. For example, the undefined
			// subgroup of the root (depth 0) is created with rule 1.
			QueryRule rule = query.GetRule(cardGroupWrap.CardGroup.Depth + 1);
			return cardGroupWrap.CardGroup.EnsureUndefinedSubgroup(rule).Wrap;
		}

		public bool IsInTree(CardTreeNodeWrap2 cardTreeNodeWrap)
		{
			return cardTreeNodeWrap.CardTreeNode.IsInTree(rootGroup);
		}

		public void GotoFolder(CardTreeNodeWrap2 cardGroupWrap)
		{
			GotoGroup(cardGroupWrap.CardGroup);
		}

		public int FirstVisible
		{
			get
			{
				return currentGroup.FirstVisible;
			}
			set
			{
				// The scroll position is saved with the tree, so a tree save is queued only when
				// the value actually changes.
				if (currentGroup.FirstVisible != value)
				{
					currentGroup.FirstVisible = value;
					RequestSaveCardTree.AddRequest(Library);
				}
			}

		}

		public CardTreeReaderWrapper CreateFolderReader(CardTreeNodeWrap2 rootGroupWrap, bool flattenHierarchy, bool showCloud)
		{
			return new CardTreeReader(this, rootGroupWrap.CardGroup, flattenHierarchy, showCloud).Wrap;
		}

		/*************************************************************************/

		public CardWrapper GetDataItemFromKey(string cardKey)
		{
			HtmlBridge.InStr(ref cardKey);
			ACard card = cardDeck.Get(cardKey);
			if (card != null)
			{
				// Every card in the deck is treated as a book card. An unknown key gives null.
				return ((ABookCard)card).Wrap;
			}
			else
			{
				return null;
			}
		}

		public CardWrapper GetDataItemByPropertyValue(string propertyCode, string storedValue)
		{
			HtmlBridge.InStr(ref propertyCode, ref storedValue);
			ACard card = GetDataItemByPropertyValue((AStringTypeProperty)Schema.Properties[propertyCode], storedValue);
			if (card != null)
			{
				return card.Wrap;
			}
			else
			{
				return null;
			}
		}

		internal ACard GetDataItemByPropertyValue(AStringTypeProperty property, string storedValue)
		{
			// Linear scan under the deck lock that returns the first card whose stored string
			// equals storedValue exactly. Null when none matches. Casting the schema entry in the
			// public overload throws if the property is not string-typed.
			lock (cardDeck)
			{
				foreach (ACard card in cardDeck.Cards)
				{
					if (property.GetStoredValue(card).AsString == storedValue)
					{
						return card;
					}
				}
			}
			return null;
		}

		public string GetActiveDataItemKey()
		{
			// An empty string stands for no active card.
			return HtmlBridge.OutStr(cardDeck.ActiveCard!=null?cardDeck.ActiveCard.Key:"");
		}

		public void SetActiveDataItemKey(string cardKey)
		{
			HtmlBridge.InStr(ref cardKey);
			ACard card = cardDeck.Get(cardKey);
			SetActiveCard(card);
		}

		internal CardDeck CardDeck
		{
			get
			{
				return cardDeck;
			}
		}

		private void SetActiveCard(ACard card)
		{
			// Acts only on a real change. When the active card is cleared, the old card is
			// renotified urgently and re-dealt so its view is refreshed. A deck save and periodic
			// sync follow in both cases.
			if (cardDeck.ActiveCard != card)
			{
				ACard oldActiveCard = cardDeck.ActiveCard;
				cardDeck.ActiveCard = card;
				if (card == null && oldActiveCard != null)
				{
					NotifyCardChange(oldActiveCard, urgent: true, dealCard: true);
				}
				TaskExtensions.Forget(RequestSaveCardDeck.AddRequest(Library));
				Library.EnsurePeriodicSynchronization();
			}
		}

		internal void RemoveCard(ACard card)
		{
			// Removes the card from the deck, then invalidates its views without re-dealing it, so
			// it drops out of the tree. The device copy's metadata save is still queued if the
			// card is available offline.
			CardDeck.RemoveCard(card);
			UpdateCardOnDevice(card, dealCard: false);
		}

		/*************************************************************************/

		public string GetGroupingValueAsString(CardTreeNodeWrap2 cardTreeNode)
		{
			return HtmlBridge.OutStr(cardTreeNode.CardTreeNode.GroupingValue.AsString);
		}

		public int GetIntegerPropertyValue(CardWrapper cardWrap, string propertyCode)
		{
			HtmlBridge.InStr(ref propertyCode);
			return ((AIntegerProperty)Schema.Properties[propertyCode]).GetStoredValue(cardWrap.BookCard).AsInt;
		}

		public void SetIntegerPropertyValue(CardWrapper cardWrap, string propertyCode, int value)
		{
			// Writes the stored value directly. This method records no undo unit and calls no
			// NotifyCardChange, so callers use NotifyDataItemChange for the tree and the saves to
			// follow.
			HtmlBridge.InStr(ref propertyCode);
			((AIntegerProperty)Schema.Properties[propertyCode]).SetStoredValue(cardWrap.BookCard, new SValue(value));
		}

		public string GetStringPropertyValue(CardWrapper cardWrap, string propertyCode)
		{
			HtmlBridge.InStr(ref propertyCode);
			return HtmlBridge.OutStr(((AStringTypeProperty)Schema.Properties[propertyCode]).GetStoredValue(cardWrap.BookCard).AsString);
		}

		public void SetStringPropertyValue(CardWrapper cardWrap, string propertyCode, string value)
		{
			HtmlBridge.InStr(ref propertyCode, ref value);
			// A blank string from the UI is stored as null, so clearing the field clears the
			// property.
			if (value == "")
			{
				value = null;
			}
			((AStringTypeProperty)Schema.Properties[propertyCode]).SetStoredValue(cardWrap.BookCard, new SValue(value));
		}

		public string[] GetStringArrayPropertyValue(CardWrapper cardWrap, string propertyCode)
		{
			HtmlBridge.InStr(ref propertyCode);
			return SValue.GetStringArray(((AStringTypeProperty)Schema.Properties[propertyCode]).GetStoredValue(cardWrap.BookCard).AsArray);
		}

		public long GetTimePropertyValue(CardWrapper cardWrap, string propertyCode)
		{
			HtmlBridge.InStr(ref propertyCode);
			// Times cross the boundary as DateTime ticks, and dates use the same ticks form.
			return ((ATimeProperty)Schema.Properties[propertyCode]).GetStoredValue(cardWrap.BookCard).AsTime.Ticks;
		}

		public long GetDatePropertyValue(CardWrapper cardWrap, string propertyCode)
		{
			HtmlBridge.InStr(ref propertyCode);
			return ((ADateProperty)Schema.Properties[propertyCode]).GetStoredValue(cardWrap.BookCard).AsDate.Ticks;
		}
		public void SetDatePropertyValue(CardWrapper cardWrap, string propertyCode, long ticks)
		{
			HtmlBridge.InStr(ref propertyCode);
			((ADateProperty)Schema.Properties[propertyCode]).SetStoredValue(cardWrap.BookCard, new SValue(new DateTime(ticks)));
		}

		/// <summary>
		/// Only fields flagged as changed become records. Each record pairs the value read now with
		/// the new one, so undo restores exactly what was there. For example, changing only the
		/// title and genres gives two records. All of them form one undo unit, which also stores
		/// the current group's path.
		/// </summary>
		public void UpdateBookProperties(CardWrapper bookWrap,
										 string newTitle, bool titleChanged,
										 string newSeries, bool seriesChanged,
										 int newSeriesNumber, bool seriesNumberChanged,
										 string newDescription, bool descriptionChanged,

										 [ReadOnlyArray] string[] newAuthors, bool authorsChanged,
										 [ReadOnlyArray] string[] newCategories, bool categoriesChanged,
										 [ReadOnlyArray] string[] newGenres, bool genresChanged)

		{
			HtmlBridge.InStr(ref newTitle, ref newSeries, ref newDescription);

			ABookCard bookCard = bookWrap.BookCard;

			List<PropertyChangeRecord> propertyChanges = new List<PropertyChangeRecord>();

			if (titleChanged)
			{
				propertyChanges.Add(new PropertyChangeRecord(TitleProperty.Definition, TitleProperty.Definition.GetStoredValue(bookCard), new SValue(newTitle)));
			}
			if (seriesChanged)
			{
				propertyChanges.Add(new PropertyChangeRecord(SeriesProperty.Definition, SeriesProperty.Definition.GetStoredValue(bookCard), new SValue(newSeries)));
			}
			if (seriesNumberChanged)
			{
				propertyChanges.Add(new PropertyChangeRecord(SeriesNumberProperty.Definition, SeriesNumberProperty.Definition.GetStoredValue(bookCard), new SValue(newSeriesNumber)));
			}
			if (descriptionChanged)
			{
				propertyChanges.Add(new PropertyChangeRecord(DescriptionProperty.Definition, DescriptionProperty.Definition.GetStoredValue(bookCard), new SValue(newDescription)));
			}
			if (authorsChanged)
			{
				propertyChanges.Add(new PropertyChangeRecord(AuthorsProperty.Definition, AuthorsProperty.Definition.GetStoredValue(bookCard), new SValue(SValue.GetFromStringArray(newAuthors))));
			}
			if (categoriesChanged)
			{
				propertyChanges.Add(new PropertyChangeRecord(CategoriesProperty.Definition, CategoriesProperty.Definition.GetStoredValue(bookCard), new SValue(SValue.GetFromStringArray(newCategories))));
			}
			if (genresChanged)
			{
				propertyChanges.Add(new PropertyChangeRecord(GenresProperty.Definition, GenresProperty.Definition.GetStoredValue(bookCard), new SValue(SValue.GetFromStringArray(newGenres))));
			}

			if (propertyChanges.Count > 0)
			{
				// The current group's path is stored in the undo unit so undo and redo can relate
				// the change to the folder that was open.
				List<SPropertyValue> path = currentGroup.GetCardGroupPath();
				UndoUnitForPropertyChange undoUnit = new UndoUnitForPropertyChange(ActionKind.Editing, bookCard, path, propertyChanges);
				// The per-card sync dictionary filled by Play is local here and is dropped once
				// the method returns.
				Dictionary<ACard, List<AProperty>> syncMetadataPropertyListPerCard = new Dictionary<ACard, List<AProperty>>();
				// Played forward first and only then added to the undo manager, so the unit's
				// history starts from the applied state.
				undoUnit.Play(this, forward: true, syncMetadataPropertyListPerCard);
				undoManager.AddUndoUnit(undoUnit);
			}
		}

		/// <summary>
		/// All cards share one undo group, so a single undo reverts the whole batch, while each
		/// card still gets its own unit. Unknown keys are skipped. An exception is counted and
		/// gives false, and the group is still closed because CloseUndoGroup sits after the catch.
		/// </summary>
		public bool SetCategories([ReadOnlyArray] string[] bookKeys, [ReadOnlyArray] string[] newValue)
		{

			HtmlBridge.InArray(ref bookKeys);
			bool success;
			var undoGroup = undoManager.OpenUndoGroup(ActionKind.Editing);
			try
			{

				// One SValue is built once and given as the new value for every card.
				SValue newOneValue = new SValue(SValue.GetFromStringArray(newValue));
				List<SPropertyValue> selectedGroupPath = currentGroup.GetCardGroupPath();
				Dictionary<ACard, List<AProperty>> syncMetadataPropertyListPerCard = new Dictionary<ACard, List<AProperty>>();
				for (int i = 0; i < bookKeys.Length; i++)
				{
					ACard card = cardDeck.Get(bookKeys[i]);
					if (card != null)
					{
						List<PropertyChangeRecord> propertyChanges = new List<PropertyChangeRecord>();
						SValue currentValue = CategoriesProperty.Definition.GetStoredValue(card);
						propertyChanges.Add(new PropertyChangeRecord(CategoriesProperty.Definition, currentValue, newOneValue));
						UndoUnitForPropertyChange undoUnit = new UndoUnitForPropertyChange(ActionKind.Editing, card, selectedGroupPath, propertyChanges);
						undoManager.AddUndoUnit(undoUnit);
						undoUnit.Play(this, forward: true, syncMetadataPropertyListPerCard);
					}
				}
				success = true;
			}
			catch (Exception)
			{
				AnalyticsTracker.CountError(74);
				success = false;
			}
			undoManager.CloseUndoGroup(undoGroup);
			return success;
		}
				/*************************************************************************/

		public void NotifyDataItemChange(CardWrapper card, bool urgent, bool dealCard)
		{
			NotifyCardChange(card.BookCard, urgent, dealCard);
		}

		/*************************************************************************/

		public string GetPropertyNameKey(string propertyCode, string form)
		{
			HtmlBridge.InStr(ref propertyCode, ref form);
			// The property's name key with the form string appended, e.g. a plural or singular
			// suffix chosen by the caller.
			return HtmlBridge.OutStr(Schema.Properties[propertyCode].InteractiveNameKey + form);
		}

		public string[] GetEnumerableValues(string propertyCode)
		{
			HtmlBridge.InStr(ref propertyCode);
			// Returns whatever values the string property has collected so far. NotifyCardChange
			// keeps these up to date through CollectKnownValues.
			return ((AStringTypeProperty)Schema.Properties[propertyCode]).GetKnownValues();
		}

		public string ParseStringPropertyValue(string propertyCode, string printedValue)
		{
			HtmlBridge.InStr(ref propertyCode, ref printedValue);
			return HtmlBridge.OutStr(((AStringTypeProperty)Schema.Properties[propertyCode]).ParsePropertyValue(printedValue).AsString);
		}
		public int ParseIntegerPropertyValue(string propertyCode, string printedValue)
		{
			HtmlBridge.InStr(ref propertyCode, ref printedValue);
			return ((AIntegerProperty)Schema.Properties[propertyCode]).ParsePropertyValue(printedValue).AsInt;
		}

		public void UpdateLastTimeOpened(CardWrapper cardWrap)
		{
			// Local time. No change notification is raised here, so nothing is re-dealt or saved
			// by this call alone.
			cardWrap.BookCard.LastTimeOpened = DateTime.Now;
		}

		/*************************************************************************/

		public string ParsePackageFormatPropertyValue(string propertyCode, string printedValue)
		{
			HtmlBridge.InStr(ref propertyCode, ref printedValue);
			return HtmlBridge.OutStr(((PackageFormatProperty)Schema.Properties[propertyCode]).ParsePropertyValue(printedValue).AsString);
		}

		public string FormatStringPropertyValue(string propertyCode, string storedValue, int combine, bool showUndefinedValue)
		{
			HtmlBridge.InStr(ref propertyCode, ref storedValue);
			// combine is cast straight to CombineKind, so the caller must pass one of its numeric
			// values.
			return HtmlBridge.OutStr(((AStringTypeProperty)Schema.Properties[propertyCode]).FormatPropertyValue(new SValue(storedValue), (CombineKind)combine, showUndefinedValue));
		}
		public string FormatIntegerPropertyValue(string propertyCode, int storedValue, int combine, bool showUndefinedValue)
		{
			HtmlBridge.InStr(ref propertyCode);
			return HtmlBridge.OutStr(((AIntegerProperty)Schema.Properties[propertyCode]).FormatPropertyValue(new SValue(storedValue), (CombineKind)combine, showUndefinedValue));
		}

		public string FormatPackageFormatPropertyValue(string propertyCode, string storedValue, int combine, bool showUndefinedValue)
		{
			HtmlBridge.InStr(ref propertyCode, ref storedValue);
			return HtmlBridge.OutStr(((PackageFormatProperty)Schema.Properties[propertyCode]).FormatPropertyValue(new SValue(storedValue), (CombineKind)combine, showUndefinedValue));
		}

		public string FormatTimePropertyValue(string propertyCode, long ticks, int combine, bool showUndefinedValue)
		{
			HtmlBridge.InStr(ref propertyCode);
			ATimeProperty property = (ATimeProperty)Schema.Properties[propertyCode];
			DateTime time = new DateTime(ticks);
			return HtmlBridge.OutStr(property.FormatPropertyValue(new SValue(time), (CombineKind)combine, showUndefinedValue));
		}

		/**************************************************************************/
		public string CanUndo(bool forward)
		{
			// Converts the undo manager's pending action kind in the given direction into its
			// string form for the UI.
			return HtmlBridge.OutStr(ActionExplanation.StringFromAction(undoManager.CanUndo(forward)));
		}


		/// <summary>
		/// Opens a grouping of later units under the named action. It must be paired with
		/// CloseUndoUnit, or later units keep landing in the same group.
		/// </summary>
		internal UndoRecordWrapper OpenUndoUnit(string actionString)
		{
			HtmlBridge.InStr(ref actionString);
			ActionKind actionKind = ActionExplanation.ActionFromString(actionString);
			return undoManager.OpenUndoGroup(actionKind).Wrap;
		}

		internal void CloseUndoUnit(UndoRecordWrapper undoGroupWrap)
		{
			undoManager.CloseUndoGroup(undoGroupWrap.UndoGroup);
		}

		public void DoUndo(bool forward)
		{
			// AfterUndoRedo fires only when the manager returns a dictionary. A null result means
			// nothing was undone or redone, so no event is raised.
			Dictionary<ACard, List<AProperty>> syncMetadataPropertyListPerCard = undoManager.DoUndo(forward);
			if (syncMetadataPropertyListPerCard != null)
			{
				eventSource.FireEvent(CardTreeEvent2.AfterUndoRedo, this, new CardTreeEvent2(CardTreeEvent2.AfterUndoRedo, syncMetadataPropertyListPerCard));
			}

		}

		public QueryRuleWrap CanChangeFoldersValue([ReadOnlyArray] CardTreeNodeWrap2[] cardGroupWraps)
		{
			CardGroup[] groups = CardTreeNodeWrap2.GetGroupArrayFromWraps(cardGroupWraps);
			QueryRule rule = CanChangeCardGroupsValue(groups);
			// Null means the selected folders' values cannot be edited, and the UI gets no rule.
			if (rule != null)
			{
				return rule.Wrap;
			}
			return null;
		}

		public void ChangeStringFoldersValue([ReadOnlyArray] CardTreeNodeWrap2[] cardGroupWraps, string newStoredValue)
		{
			HtmlBridge.InStr(ref newStoredValue);
			CardGroup[] groups = CardTreeNodeWrap2.GetGroupArrayFromWraps(cardGroupWraps);
			ChangeCardGroupsValue(groups, new SValue(newStoredValue));
		}

		public string GetStringFolderValue(CardTreeNodeWrap2 cardGroupWrap)
		{
			return HtmlBridge.OutStr(cardGroupWrap.CardGroup.GroupingValue.AsString);
		}

		public bool IsPathProperty(string propertyCode)
		{
			HtmlBridge.InStr(ref propertyCode);
			return (Schema.Properties[propertyCode] is APathProperty);
		}

		public CombineKind[] GetCombines(string propertyCode)
		{
			HtmlBridge.InStr(ref propertyCode);
			return Schema.Properties[propertyCode].Combines;
		}

		public string[] GetSorts(string propertyCode)
		{
			HtmlBridge.InStr(ref propertyCode);
			AProperty property = Schema.Properties[propertyCode];
			string[] sorts = new string[property.Sorts.Length];
			for (int i = 0; i < sorts.Length; i++)
			{
				// Maps each sort order to the lowercase word the UI uses.
				sorts[i] = property.Sorts[i] == SortOrder.Ascending ? "ascending" : "descending";
			}
			return sorts;
		}

		public void SetCurrentProperty(int queryDepth, string propertyCode)
		{
			HtmlBridge.InStr(ref propertyCode);
			AProperty property = Schema.Properties[propertyCode];
			SetCurrentProperty(queryDepth, property);
		}
		/// <summary>
		/// Unknown grouping strings leave grouping unchanged, because setGrouping becomes false.
		/// Unknown combine numbers leave combine unchanged. For example, ("groupAll", 99) sets
		/// GroupAll and keeps the old combine.
		/// </summary>
		public void SetCurrentGrouping(int queryDepth, string groupingString, int combineInt)
		{
			HtmlBridge.InStr(ref groupingString);
			// Translate strings to numbers to save in library.
			bool setGrouping = true;
			GroupingKindEnum grouping;
			switch (groupingString)
			{
				case "groupAll":
					grouping = GroupingKindEnum.GroupAll;
					break;
				case "noGrouping":
					grouping = GroupingKindEnum.Disabled;
					break;
				default:
					setGrouping = false;
					grouping = GroupingKindEnum.Disabled;
					break;
			}
			bool setCombine = true;
			CombineKind combine;
			switch (combineInt)
			{
				case (int)CombineKind.Level1:
					combine = CombineKind.Level1;
					break;
				case (int)CombineKind.Level2:
					combine = CombineKind.Level2;
					break;
				case (int)CombineKind.Level3:
					combine = CombineKind.Level3;
					break;
				case (int)CombineKind.Unique:
					combine = CombineKind.Unique;
					break;
				default:
					setCombine = false;
					combine = CombineKind.None;
					break;
			}
			SetCurrentGrouping(queryDepth, setGrouping, grouping, setCombine, combine);
		}

		/*************************************************************************/

		internal void InilializeCardTree(string cardTreeCacheText)
		{
			// A null cache text keeps the current query and only rebuilds. Otherwise RootRead
			// supplies the saved query, path and scroll position.
			ClearTree();

			// Get what's on disk.
			Query query = this.Query;
			List<SPropertyValue> path = null;
			int firstVisible = 0;
			if (cardTreeCacheText != null)
			{
				CardGroup.RootRead(this, new JsonParser(new StringReader(cardTreeCacheText)), out query, out path, out firstVisible);
				rootGroup = new CardGroup(null, query.GetRule(0), GValue.Empty);
				currentGroup = rootGroup;
				this.query = query;
			}

			// Rebuilds the root from this.query, which is now the restored query, then deals every
			// card into the new tree.
			ClearTree();
			ReorderAllCards(urgent: true);

			// Put back the path and first visible.
			if (path != null)
			{
				// History is off while the saved path is restored, because GotoGroup would
				// otherwise record a GoTo undo unit for a step the user never took.
				undoManager.DisableHistoryRecording();
				GotoGroupByPath(path);
				undoManager.EnableHistoryRecording();
				// If the path no longer resolves, GotoGroup(null) does nothing, the view stays at
				// the root, and the saved scroll position is applied to the root.
				currentGroup.FirstVisible = firstVisible;
			}
		}

		#region group operations

		/*************************************************************************/

		private void GotoGroup(CardGroup cardGroup)
		{
			CardGroup oldGroup;

			// Returns without an undo unit or events for null or for the group already shown.
			if (cardGroup == null || cardGroup == currentGroup)
			{
				return;
			}

			undoManager.AddUndoUnit(new UndoUnitForGoTo(currentGroup.GetCardGroupPath(), cardGroup.GetCardGroupPath()));
			oldGroup = currentGroup;
			// BeforeFolderChange fires while currentGroup is still the old group.
			// AfterFolderChange fires after the switch, the view update and the queued save.
			eventSource.FireEvent(CardTreeEvent2.BeforeFolderChange, this, new CardTreeEvent2(CardTreeEvent2.BeforeFolderChange, oldGroup, cardGroup));
			currentGroup = cardGroup;
			UpdateView(urgent: false);
			TaskExtensions.Forget(RequestSaveCardTree.AddRequest(Library));
			eventSource.FireEvent(CardTreeEvent2.AfterFolderChange, this, new CardTreeEvent2(CardTreeEvent2.AfterFolderChange, oldGroup, cardGroup));

		}

		/// <summary>
		/// Walks down from the root one path step per level. Each step's property must match that
		/// level's rule. An empty value enters, or creates, the undefined subgroup. Otherwise a
		/// binary search must land on a CardGroup whose value matches under the rule's combine. Any
		/// mismatch, or a null path, makes the target null, so no move happens.
		/// </summary>
		internal void GotoGroupByPath(List<SPropertyValue> path)
		{


			CardGroup group = null;
			if (path != null)
			{
				group = rootGroup;
				for (int i = 0; i < path.Count; i++)
				{
					AProperty property = path[i].Property;
					QueryRule rule = group.Rule;
					if (rule.Property != property)
					{
						group = null;
						break;
					}
					else
					{

						GValue groupingValue = path[i].GroupingValue;
						if (groupingValue.IsEmpty)
						{
							// path[i] describes a group at depth i, so its subgroup is built with
							// rule i + 1, matching EnsureUndefinedSubfolder.
							group = group.EnsureUndefinedSubgroup(query.GetRule(i + 1));
						}
						else
						{

							int index = group.BinarySearch(groupingValue);
							// A negative or out-of-range index, a card entry at that slot, or a
							// value that differs under the combine level all mean the saved group
							// no longer exists.
							if (index < 0 || group.Members.Count <= index || !(group.Members[index] is CardGroup) || !property.ValueMatchesCardGroup((CardGroup)group.Members[index], groupingValue, rule.Combine))
							{
								group = null;
								break;
							}
							group = (CardGroup)group.Members[index];
						}
					}
				}
			}
			GotoGroup(group);
		}

		#endregion

		internal Query Query
		{
			get
			{
				return query;
			}
		}

		internal void SetOrder(Query query)
		{
			// An unchanged query only returns to the root, which itself records a GoTo unit when
			// the view is not already there.
			if (query == null || this.query.IsEquivalent(query))
			{
				GotoGroup(rootGroup);
			}
			else
			{

				CardGroup oldSelectedGroup = currentGroup;

				// The target is passed as null because the new tree does not exist yet. The After
				// event reports the rebuilt root.
				eventSource.FireEvent(CardTreeEvent2.BeforeFolderChange, this, new CardTreeEvent2(CardTreeEvent2.BeforeFolderChange, oldSelectedGroup, (CardGroup)null));

				// Both queries are cloned so that later edits to either object cannot alter the
				// undo record or the live query.
				undoManager.AddUndoUnit(new UndoUnitForSetOrder(this.query.Clone(), query.Clone()));
				this.query = query.Clone();
				ClearTree();
				ReorderAllCards(false);

				eventSource.FireEvent(CardTreeEvent2.AfterFolderChange, this, new CardTreeEvent2(CardTreeEvent2.AfterFolderChange, oldSelectedGroup, currentGroup));

				TaskExtensions.Forget(RequestSaveCardTree.AddRequest(Library));
			}
			ClearFirstVisible();
		}

		private void ClearFirstVisible()
		{
			currentGroup.FirstVisible = 0;
		}

		/// <summary>
		/// Only the old root's direct members are queued as purged. The new root takes rule 0 of
		/// the current query, so query must be set first.
		/// </summary>
		internal void ClearTree()
		{
			if (rootGroup != null)
			{
				AddPurgedMembers(rootGroup);
			}
			rootGroup = new CardGroup(null, query.GetRule(0), GValue.Empty);
			currentGroup = rootGroup;
			ClearFirstVisible();

		}

		/// <summary>
		/// Nothing happens unless query.SetProperty reports a change. Clearing the level with true
		/// and then re-dealing every card puts the cards into groups for the new property.
		/// </summary>
		internal void SetCurrentProperty(int queryDepth, AProperty property)
		{
			AProperty oldProperty = query.GetRule(queryDepth).Property;
			if (query.SetProperty(queryDepth, property))
			{
				undoManager.AddUndoUnit(new UndoUnitForSortByProperty(queryDepth, oldProperty, property));
				rootGroup.ClearLevel(this, query,queryDepth,true);
				ReorderAllCards(false);
				TaskExtensions.Forget(RequestSaveCardTree.AddRequest(Library));
				ClearFirstVisible();
			}
		}

		/// <summary>
		/// A sort change clears the level with false and only refreshes the view, without
		/// re-dealing cards, because membership stays the same.
		/// </summary>
		internal void SetCurrentSort(int queryDepth, SortOrder sort)
		{
			SortOrder oldSort = query.GetRule(queryDepth).Sort;
			if (query.SetSort(queryDepth, sort))
			{
				undoManager.AddUndoUnit(new UndoUnitForSortOrder(queryDepth, oldSort, sort));
				rootGroup.ClearLevel(this, query, queryDepth, false);
				UpdateView(urgent: false);
				TaskExtensions.Forget(RequestSaveCardTree.AddRequest(Library));
				ClearFirstVisible();
			}
		}

		internal void SetCurrentGrouping(int queryDepth, bool setGrouping, GroupingKindEnum grouping, bool setCombine, CombineKind combine)
		{
			bool oldSetGrouping, oldSetCombine;
			GroupingKindEnum oldGrouping;
			CombineKind oldCombine;
			// SetGrouping reports the previous settings through out parameters. The undo unit
			// keeps the old and new grouping and combine so the step can be reverted.
			if (query.SetGrouping(queryDepth, setGrouping, grouping, setCombine, combine, out oldSetGrouping, out oldGrouping, out oldSetCombine, out oldCombine))
			{
				undoManager.AddUndoUnit(new UndoUnitForGrouping(queryDepth, oldGrouping, oldCombine, grouping, combine));
				rootGroup.ClearLevel(this, query,queryDepth, true);
				ReorderAllCards(false);
				TaskExtensions.Forget(RequestSaveCardTree.AddRequest(Library));
				ClearFirstVisible();
			}
		}

		/// <summary>
		/// Walks up from the current group and returns the value of the first group whose parent
		/// groups everything by categories. For example, with a root that groups all by categories
		/// and the view in a subgroup of "Fiction", the result is "Fiction". Null at the root or
		/// when no such level exists.
		/// </summary>
		internal string GetCurrentCategory()
		{
			string category = null;
			for (CardGroup group = currentGroup; group != null && group.Parent != null; group = group.Parent)
			{
				QueryRule rule = group.Parent.Rule;
				if (rule.Grouping == GroupingKindEnum.GroupAll && rule.Property == CategoriesProperty.Definition)
				{
					category = group.GroupingValue.AsString;
					break;
				}
			}
			return category;
		}

		/// <summary>
		/// Every card is dealt from the root at depth 0 while the deck is locked, so a deck save
		/// cannot run during the rearrangement.
		/// </summary>
		internal void ReorderAllCards(bool urgent)
		{
			lock (cardDeck)
			{
				foreach (ACard card in cardDeck.Cards)
				{
					rootGroup.DealCardRecursive(card, query, 0);
				}
			}
			UpdateView(urgent);

		}

		/// <summary>
		/// A dry run that applies nothing. copy is passed as keepCurrentMember. It returns null as
		/// soon as any card cannot be moved or would need no change at all.
		/// </summary>
		internal IList<PropertyChangeRecord>[] CreateChangeLogForMove(List<CardTreeNodeWrap2> cardEntries, CardGroup targetParentGroup, bool copy)
		{
			List<PropertyChangeRecord>[] changeLog = new List<PropertyChangeRecord>[cardEntries.Count];
			for (int i = 0; i < cardEntries.Count; i++)
			{
				changeLog[i] = AdjustCardToGroup(cardEntries[i].CardEntry, targetParentGroup, null, false, copy);
				if (changeLog[i] == null || changeLog[i].Count == 0)
				{
					return null;
				}
			}
			return changeLog;
		}

		/// <summary>
		/// For a multi-valued property, the current value is removed unless it is kept, and the
		/// target is added if the card lacks it. Moving from author A to C on a card with [A, B]
		/// gives (A→empty) then (empty→C); a copy gives only (empty→C). A single-valued property
		/// cannot keep its current value, so a copy there returns false.
		/// </summary>
		private bool PreparePropertyChange(ACard card, AProperty property, SValue currentValue, SValue targetValue, bool keepCurrentValue, List<PropertyChangeRecord> changeLog)
		{
            if (property.Cardinality == CardinalityEnum.Multiple)
            {
                if (!keepCurrentValue && property.RecordHasValue(card, currentValue))
                {
                    changeLog.Add(new PropertyChangeRecord(property, currentValue, SValue.Empty));
                }
                if (targetValue.NotEmpty && !property.RecordHasValue(card, targetValue))
                {
                    changeLog.Add(new PropertyChangeRecord(property, SValue.Empty, targetValue));
                }
            }
            else
            {
                if (keepCurrentValue)
                {
                    return false;
                }
                changeLog.Add(new PropertyChangeRecord(property, currentValue, targetValue));
            }
			return true;
		}

		/// <summary>
		/// First climbs from the card's parent to the target's depth so both walks step in line.
		/// Then, level by level up to the root, the card's group value is compared with the
		/// target's. Only unique-combine levels may change value; other levels must already match.
		/// Null means the move is not possible. The target's depth must not be greater than the
		/// card's parent's depth.
		/// </summary>
		internal List<PropertyChangeRecord> AdjustCardToGroup(CardEntry cardEntry, CardGroup targetParentFolder, ACardTreeNode insertBeforeFolderMember, bool applyRequiredProperties, bool keepCurrentMember)
		{

			ACard card = cardEntry.Card;
			CardGroup parentGroup = cardEntry.Parent;
			int depth = parentGroup.Depth;
			if (targetParentFolder != null)
			{
				for (int targetDepth = targetParentFolder.Depth; depth > targetDepth; depth--)
				{
					parentGroup = parentGroup.Parent;
				}
			}

			List<PropertyChangeRecord> changeLog = new List<PropertyChangeRecord>();
			CardGroup checkParentFolder = targetParentFolder;
			while (depth > 0)
			{
				QueryRule rule = query.GetRule(depth - 1);
				if (rule.Combine == CombineKind.Unique)
				{
					AProperty property = rule.Property;
					SValue currentValue = parentGroup.GroupingValueAsSValue;
					SValue targetValue = (checkParentFolder != null) ? checkParentFolder.GroupingValueAsSValue : SValue.Empty;
					if (((currentValue.NotEmpty) && !currentValue.IsEqualTo(targetValue)) ||
						((targetValue.NotEmpty) && !targetValue.IsEqualTo(currentValue)))
					{

						if (property.IsReadonly)
						{
							return null;
						}
						if (rule.Combine != CombineKind.Unique && !(property is APathProperty))
						{
							return null;
						}
						// In replace mode, avoid assigning empty value.
						if (keepCurrentMember)
						{
							// avoid clearing the current value
							if (currentValue.IsEmpty || targetValue.IsEmpty)
							{
								// Copy mode never adds to or clears from the undefined group,
								// since either would leave the card's membership unchanged or wipe
								// a value.
								return null;
							}
						}

						// Clearing the value is equivalent to removing the card from the current group.
						// If this is not expected, it must be checked earlier.

						// If the current property is single and it does not match the stored value,
						// it is equivalent to adding it to the stored value but it cannot be removed,
						// because it is not stored, only its parent group knows the effect of the value.
						// At this point it could create a new group but it was currently decided 
						// to prevent this.

						if (currentValue.IsEmpty && parentGroup.GroupingValue.IsEmpty && property.IsValueEmpty(card))
						{
							// The card sits in the undefined group and really has no value, so it
							// falls through to get the target value added.
							;
						}
						else if (currentValue.IsEmpty || parentGroup.GroupingValue.IsEmpty || !property.RecordHasValue(card, currentValue))
						{
							// The group value does not come from the card's own stored values, so
							// it cannot be replaced without creating new groups.
							return null;
						}

						if (!PreparePropertyChange(card, property, currentValue, targetValue, keepCurrentMember, changeLog))
						{
                            return null;
                        }
                    }

				}
				else
				{
					// Combine grouping levels cannot be modified separately.
					GValue currentValue = parentGroup.GroupingValue;
					// Levels that combine values can only be passed through unchanged. Any
					// difference blocks the whole move.
					GValue targetValue = (checkParentFolder != null) ? checkParentFolder.GroupingValue : GValue.Empty;
					if (((currentValue.NotEmpty) && !currentValue.IsEqualTo(targetValue)) ||
					   ((targetValue.NotEmpty) && !targetValue.IsEqualTo(currentValue)))
					{
						return null;
					}
				}
				// The card's side and the target's side climb together, so each pass compares the
				// same level.
				depth--;
				parentGroup = parentGroup.Parent;
				if (checkParentFolder != null)
				{
					checkParentFolder = checkParentFolder.Parent;
				}
			}
			if (applyRequiredProperties)
			{
				// An empty target value counts as a deletion, copy mode as copying, and anything
				// else as a move. The unit is recorded before the log is played.
				undoManager.AddUndoUnit(new UndoUnitForPropertyChange(targetParentFolder.GroupingValue.IsEmpty ? ActionKind.Deleting : keepCurrentMember ? ActionKind.Copying : ActionKind.Moving, card, currentGroup.GetCardGroupPath(), changeLog));
				PlayChangeLog(card, changeLog, forward: true);
			}
			return changeLog; ;
		}

		/// <summary>
		/// Forward replaces old values with new ones; backward swaps the pair, so the same log
		/// serves both undo and redo. Records apply in list order, which means a removal comes
		/// before an addition. The card is then re-dealt and saved through NotifyCardChange.
		/// </summary>
		internal void PlayChangeLog(ACard card, List<PropertyChangeRecord> changeLog, bool forward)
		{
			for (int i = 0; i < changeLog.Count; i++)
			{
				PropertyChangeRecord valueChange = changeLog[i];
				if (forward)
				{
					valueChange.Property.ReplaceStoredValue(card, valueChange.OldValue, valueChange.NewValue);
				}
				else
				{
					valueChange.Property.ReplaceStoredValue(card, valueChange.NewValue, valueChange.OldValue);

				}
			}
			NotifyCardChange(card, urgent: true, dealCard: true);
		}

		internal CardGroup RootGroup
		{
			get
			{
				return rootGroup;
			}
		}

		internal CardGroup CurrentGroup
		{
			get
			{
				return currentGroup;
			}
		}

		private QueryRule CanChangeCardGroupsValue(CardGroup[] cardGroups)
		{
			CardGroup parentGroup;

			// Only the first group's parent is checked, and the selected groups are taken to be
			// siblings. An empty array gives null.
			if (cardGroups.Length > 0 && (parentGroup = cardGroups[0].Parent) != null)
			{
				QueryRule rule = parentGroup.Rule;
				if (rule.Grouping == GroupingKindEnum.GroupAll && rule.Combine == CombineKind.Unique && !rule.Property.IsReadonly)
				{
					return rule;
				}
			}
			return null;
		}

		private void ChangeCardGroupsValue(CardGroup[] cardGroups, SValue newStoredValue)
		{


			QueryRule rule = CanChangeCardGroupsValue(cardGroups);
			if (rule != null)
			{
				AProperty property = rule.Property;
				// An empty new value is recorded as deleting, so undo text reads correctly. One
				// group covers every selected folder.
				var undoGroup = undoManager.OpenUndoGroup(newStoredValue.IsEmpty ? ActionKind.Deleting : ActionKind.Moving);
				try
				{
					for (int index = 0; index < cardGroups.Length; index++)
					{
						CardGroup group = cardGroups[index];
						SValue oldStoredValue = group.GroupingValueAsSValue;
						ChangeCardGroupValueRecursive(group, property, oldStoredValue, newStoredValue);
					}
				}
				catch (Exception)
				{
					// An exception stops the loop but is only counted. The undo group is still
					// closed, so changes already made can be undone together.
					AnalyticsTracker.CountError(75);
				}
				undoManager.CloseUndoGroup(undoGroup);
			}
		}

		/// <summary>
		/// Descends to every card entry below the group. Each card gets its own unit in the open
		/// undo group and is changed and re-dealt at once.
		/// </summary>
		private void ChangeCardGroupValueRecursive(ACardTreeNode cardTreeNode, AProperty property, SValue oldStoredValue, SValue newStoredValue)
		{
			CardGroup group;
			int index;

			if (cardTreeNode is CardGroup)
			{
				group = (CardGroup)cardTreeNode;
				for (index = 0; index < group.Members.Count; index++)
				{
					ChangeCardGroupValueRecursive(group.Members[index], property, oldStoredValue, newStoredValue);
				}
			}
			else
			{
				ACard card = ((CardEntry)cardTreeNode).Card;
				List<PropertyChangeRecord> propertyChanges = new List<PropertyChangeRecord>(1);
				PreparePropertyChange(card, property, oldStoredValue, newStoredValue, false, propertyChanges);
				undoManager.AddUndoUnit(new UndoUnitForPropertyChange(newStoredValue.IsEmpty ? ActionKind.Deleting : ActionKind.Moving, card, currentGroup.GetCardGroupPath(), propertyChanges));
				PlayChangeLog(card, propertyChanges, forward: true);
			}
		}

		/// <summary>
		/// Builds flags from the offline copy, upload state and network. For example, an uploaded
		/// book kept offline while disconnected gives RemoveFromDevice and StartReading only.
		/// Deleting an uploaded book needs the network, while a book that was never uploaded can
		/// always be deleted.
		/// </summary>
		public LibraryCommands EvaluateLibraryCommandsForOneBook(CardWrapper bookCard)
		{
			LibraryCommands cloudCommandKind = LibraryCommands.None;
			if (!bookCard.IsAvailableOffLine && NetworkConnectionStatus.IsConnected)
			{
				cloudCommandKind |= LibraryCommands.CanDownload;

			}
			if (bookCard.IsAvailableOffLine && bookCard.WasUploadedToCloud)
			{
				cloudCommandKind |= LibraryCommands.CanRemoveFromDevice;
			}
			if (!bookCard.WasUploadedToCloud || NetworkConnectionStatus.IsConnected)
			{
				cloudCommandKind |= LibraryCommands.CanDelete;
			}
			if (bookCard.IsAvailableOffLine &&  bookCard.WasUploadedToCloud && NetworkConnectionStatus.IsConnected)
			{
				cloudCommandKind |= LibraryCommands.CanUpload;
			}
			if (bookCard.IsAvailableOffLine)
			{
				cloudCommandKind |= LibraryCommands.CanStartReading;
			}
			return cloudCommandKind;
		}
		public LibraryCommands EvaluateLibraryCommandsForSelection(FolderView2 folderView)
		{
			// The selection decides the combined commands for all its selected items.
			List<CardTreeNodeWrap2> selectedCards = folderView.selection.GetSelectedDataItems();
			return folderView.selection.EvaluateLibraryCommands(selectedCards);
		}

		internal HashSet<string> OpenedGroups
		{
			get
			{
				return openedGroups;
			}
		}

		#endregion

		#region change notification

		internal void NotifyCardChange(ACard card, bool urgent, bool dealCard)
		{
			// The version bump and collection of known values happen before re-dealing, so the
			// tree and value lists see the new state. Every edit path through PlayChangeLog ends
			// here.
			card.IncreaseVersion();
			card.CollectKnownValues();
			if (dealCard)
			{
				lock (cardDeck) // prevent a save operation in the middle of rearangement.
				{
					rootGroup.DealCardRecursive(card, query, 0);
				}
			}

			// The device save is queued only when an offline copy exists, and the library save
			// only when the book was uploaded and automatic sync is allowed.
			ABookCard cloudCard = (ABookCard)card;
			if (cloudCard.IsAvailableOffLine)
			{
				// Call async without waiting to return.

				TaskExtensions.Forget(RequestSaveBookCardOnDevice.AddRequest(Library, card.Key));
			}
			if (cloudCard.WasUploadedToCloud && Library.CanSynchronizeAutomatically)
			{
				// Call async without waiting to return.

				TaskExtensions.Forget(RequestSaveBookCardInLibrary.AddRequest(Library, card.Key));
			}
			UpdateViewAndSaveCardDeck(urgent);
		}

		/// <summary>
		/// Marks the card's views valid at its latest version without re-dealing it. Unlike
		/// NotifyCardChange, nothing is saved to the library.
		/// </summary>
		internal void ValidateCardOnDevice(ACard card)
		{
			lock (cardDeck) // prevent a save operation in the middle of rearangement.
			{
				rootGroup.ValidateCardInViewRecursive(card, rootGroup.GetLatestCardVersionRecursive(card));
			}
			if (((ABookCard)card).IsAvailableOffLine)
			{
				// Call async without waiting to return.

				TaskExtensions.Forget(RequestSaveBookCardOnDevice.AddRequest(Library, card.Key));
			}



			UpdateViewAndSaveCardDeck(urgent: true);
		}

		internal void UpdateCardOnDevice(ACard card, bool dealCard)
		{
			lock (cardDeck) // prevent a save operation in the middle of rearangement.
			{
				// Views are invalidated before any re-deal so stale entries are refreshed.
				rootGroup.InvalidateCardInViewRecursive(card);
				if (dealCard)
				{
					rootGroup.DealCardRecursive(card, query, 0);
				}
			}
			if (((ABookCard)card).IsAvailableOffLine)
			{
				// Call async without waiting to return.

				TaskExtensions.Forget(RequestSaveBookCardOnDevice.AddRequest(Library, card.Key));
			}


			UpdateViewAndSaveCardDeck(urgent: true);
		}


		internal void UpdateViewAndSaveCardDeck(bool urgent)
		{
			// Call async without waiting to return.
			TaskExtensions.Forget(RequestSaveCardDeck.AddRequest(Library));

			UpdateView(urgent);
		}


		private void UpdateView(bool urgent)
		{
			eventSource.FireEvent(CardTreeEvent2.DataChange, this, new CardTreeEvent2(CardTreeEvent2.DataChange));
		}


		#endregion

		#region purged nodes

		/*************************************************************************/

		// Deleted nodes for deleting their UI.

		internal void AddPurgedNode(ACardTreeNode purgedNode)
		{
			// Only nodes that received a nonzero HTML element id are tracked. Nodes that were
			// never rendered have no UI to remove.
			if (purgedNode.HtmlElementId != 0)
			{
				purgedNodes.Add(purgedNode.Wrap);
			}
		}

		internal void AddPurgedMembers(CardGroup group)
		{
			for (int i = 0; i < group.Members.Count; i++)
			{
				AddPurgedNode(group.Members[i]);
			}
		}

		internal CardTreeNodeWrap2[] ExtractPurgedNodes()
		{
			// Drains the list. It returns null, not an empty array, when nothing was purged.
			if (purgedNodes.Count > 0)
			{
				CardTreeNodeWrap2[] nodes = purgedNodes.ToArray();
				purgedNodes.Clear();
				return nodes;
			}
			else
				return null;
		}

		#endregion

		#region library notification events

		internal void FireLibraryDeletionNotification(string[] bookKeys)
		{
			// Keys pass through HtmlBridge before being handed to listeners.
			HtmlBridge.InArray(ref bookKeys);
			eventSource.FireEvent(CardTreeEvent2.LibraryDeletionNotification, this, new CardTreeEvent2(CardTreeEvent2.LibraryDeletionNotification, bookKeys));
		}

		internal void FireLibraryCrashNotification()
		{
			eventSource.FireEvent(CardTreeEvent2.LibraryCrashNotification, this, new CardTreeEvent2(CardTreeEvent2.LibraryCrashNotification));
		}

		/// <summary>
		/// Each failing card lands in exactly one list, checked in the order upload, download,
		/// marks, general. A card with both upload and download errors is reported only as an
		/// upload error. Each one is also validated, which queues a deck save and fires DataChange
		/// per card. The deck is walked without its lock.
		/// </summary>
		internal void FireLibrarySyncErrorNotification(string errorCode)
		{
			List<string> downloadErrors = new List<string>();
			List<string> uploadErrors = new List<string>();
			List<string> metadataErrors = new List<string>();
			List<string> generalErrors = new List<string>();
			foreach (ABookCard cloudCard in this.CardDeck.Cards)
			{
				if (cloudCard.HasSyncErrors)
				{
					if (cloudCard.SyncError_UploadBook)
					{
						uploadErrors.Add(cloudCard.Key);
					}
					else if (cloudCard.SyncError_DownloadBook)
					{
						downloadErrors.Add(cloudCard.Key);
					}
					else if (cloudCard.SyncError_SyncMarks)
					{
						metadataErrors.Add(cloudCard.Key);
					}
					else
					{
						generalErrors.Add(cloudCard.Key);
					}
					ValidateCardOnDevice(cloudCard);
				}
			}
			eventSource.FireEvent(CardTreeEvent2.LibrarySyncErrorNotification, this, new CardTreeEvent2(CardTreeEvent2.LibrarySyncErrorNotification, errorCode,
				downloadErrors.ToArray(), uploadErrors.ToArray(), metadataErrors.ToArray(), generalErrors.ToArray()));

		}

		internal void FireLibraryOverflowNotification(string errorCode, string[] booksToUpload)
		{
			// Reuses the sync-error event shape, with the books to upload in the upload slot and
			// the other lists null.
			eventSource.FireEvent(CardTreeEvent2.LibraryOverflowNotification, this, new CardTreeEvent2(CardTreeEvent2.LibraryOverflowNotification, errorCode, null, booksToUpload, null, null));
		}

		internal void FireLibraryThrottledNotification()
		{
			eventSource.FireEvent(CardTreeEvent2.LibraryThrottledNotification, this, new CardTreeEvent2(CardTreeEvent2.LibraryThrottledNotification));
		}

		#endregion

		}
}
