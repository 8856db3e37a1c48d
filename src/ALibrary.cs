using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Networking.Connectivity;

namespace Scriptorium
{
	/// <summary>
	/// Base library implementation providing methods to integrate the library with a cloud service
	/// </summary>
	abstract class ALibrary
	{
		/// <summary>
		/// Crash sentinel for cloud work. The first open transaction sets a persisted flag and the
		/// last one to end clears it, so the flag being set while no transaction of this process is
		/// open means the previous process died inside a cloud operation.
		/// </summary>
		private class CloudTransaction : IDisposable
		{
			private static int openCount;

			/// <summary>
			/// Throws only when no transaction of this process is open yet and the persisted crash
			/// flag is still set. The exception leaves the constructor before openCount is
			/// incremented, so no Dispose runs for it and the counter stays balanced; the caller's
			/// using block never receives an object.
			/// </summary>
			internal CloudTransaction(ALibrary library)
			{
				// openCount is static, so this lock serializes transactions across every library
				// instance, not just the one passed in.
				lock (typeof(CloudTransaction))
				{
					if (openCount == 0 && AppSettings.Application_cloudCrash)
					{
						AppSettings.Application_cloudCrash = false;
						// Going through the property rather than the field persists the setting
						// and cancels pending sync requests, so nothing retries the cloud work
						// right away.
						library.IsAutomaticSynchronizationEnabled = false;
						library.CardTree.FireLibraryCrashNotification();
						AnalyticsTracker.CountError(37);
						throw new LibraryException("Recovering from previous crash");
					}
					// Setting the flag must happen before any cloud work starts. Callers have to wrap
					// the work in a using block so that the last Dispose clears it on both success and
					// exception.
					openCount++;
					AppSettings.Application_cloudCrash = true;
				}
			}

			public void Dispose()
			{
				lock (typeof(CloudTransaction))
				{
					// Nested or concurrent transactions keep the flag set until the last one ends:
					// with two open, the first Dispose takes the count from 2 to 1 and leaves the
					// flag, the second takes it to 0 and clears it.
					if (--openCount == 0)
						AppSettings.Application_cloudCrash = false;
				}
			}
		}

		/// <summary>
		/// Hand-off between DownloadFromLibraryAsync and DownloadFromLibraryConfirmedAsync, which
		/// is static and takes no arguments; only one pending download batch is held, and a new
		/// call overwrites the previous one.
		/// </summary>
		private static string[] bookKeysToDownload;
		private static ALibrary libraryToDownload;

		private const string LogSignature = "Library ";
		internal const int LogSilent = 0;
		internal const ulong LogWriteDeviceCard = 1 << 0;
		internal const ulong LogWriteDeviceDeck = 1 << 1;
		internal const ulong LogWriteDeviceTree = 1 << 2;
		internal const ulong LogWriteDeviceMarks = 1 << 3;
		internal const ulong LogWriteDeviceBook = 1 << 4;
		internal const ulong LogWriteLibraryCard = 1 << 5;
		internal const ulong LogWriteLibraryMarks = 1 << 6;
		internal const ulong LogWriteLibraryBook = 1 << 7;
		internal const ulong LogSleep = 1 << 8;
		internal const ulong LogDup = 1 << 9;
		internal const ulong LogFlush = 1 << 10;
		internal const ulong LogReqAdd = 1 << 11;
		internal const ulong LogReqClone = 1 << 12;
		internal const ulong LogReqDone = 1 << 13;
		internal const ulong LogExecDelayedBegin = 1 << 15;
		internal const ulong LogReorder = 1 << 16;
		internal const ulong LogAll = 0xFFFFFFFF;

		/// <summary>
		/// Default selection of log categories; it only matters when TRACE is defined, because both
		/// Log overloads are conditional.
		/// </summary>
		internal static ulong LogFlags = LogWriteDeviceDeck | LogWriteDeviceTree;

		/// <summary>
		/// The Conditional attribute removes every call, including evaluation of its arguments,
		/// from builds where TRACE is not defined.
		/// </summary>
		[System.Diagnostics.Conditional("TRACE")]
		internal static void Log(ulong logFlag, string message, ulong count)
		{
		}

		[System.Diagnostics.Conditional("TRACE")]
		internal static void Log(ulong logFlag, string message)
		{
		}
		protected static readonly TimeSpan expirationHalftime = new TimeSpan(0, 2, 0);

		internal static bool useOneDrive = true;

		//
		// ALibrary "instance" variables

		internal readonly CardTree2 CardTree;

		internal readonly StorageFolder LibraryFolder;

		internal IEnumerable<object> CloudFolders;

		/// <summary>
		/// While set, CanSynchronizeAutomatically returns false, blocking all automatic cloud work.
		/// </summary>
		private bool isUserConsentNotGranted;

		/// <summary>
		/// A null token means not authenticated; IsAccessTokenAvailable tests exactly this, and
		/// CheckLibraryException clears it after every sync error.
		/// </summary>
		private string accessToken;
		/// <summary>
		/// Stamped by the AccessToken setter and reset to DateTime.MinValue by ClearAccessToken, so
		/// derived classes can judge the token's age.
		/// </summary>
		protected DateTime accessTokenRequestTime;

		/// <summary>
		/// One queue per request kind. Each list is also its own lock object in CollectRequests,
		/// CancelRequests and CancelPendingBookRequestsBeforeDeletion.
		/// </summary>
		internal readonly List<ALibraryRequest> UpdateCachedCardsFromDeviceRequests;
		internal readonly List<ALibraryRequest> SynchronizeLibraryRequests;
		internal readonly List<ALibraryRequest> SaveCardDeckRequests;
		internal readonly List<ALibraryRequest> SaveCardTreeRequests;
		internal readonly List<ALibraryRequest> SaveBookCardOnDeviceRequests;
		internal readonly List<ALibraryRequest> SaveBookCardInLibraryRequests;
		internal readonly List<ALibraryRequest> UploadToLibraryRequests;
		internal readonly List<ALibraryRequest> DownloadFromLibraryRequests;
		internal readonly List<ALibraryRequest> RemoveFromDeviceRequests;
		internal readonly List<ALibraryRequest> DeleteBookRequests;
		internal readonly List<ALibraryRequest> SaveAndSynchronizeMarksRequests;
		internal readonly List<ALibraryRequest> LoadCardFromLibraryRequests;

		/// <summary>
		/// Incremented by every CheckLibraryException call; when it exceeds
		/// MaxErrorCountBeforeCancel it is reset to zero and synchronization is cancelled.
		/// </summary>
		internal int recentSyncErrorCount;
		/// <summary>
		/// Holds the message of the latest error that did not trigger a cancellation path; starts
		/// as an empty string.
		/// </summary>
		internal string lastErrorCode;

		/// <summary>
		/// With 13, the fourteenth counted error (count 14 &gt; 13) cancels synchronization.
		/// </summary>
		internal const int MaxErrorCountBeforeCancel = 13;

		internal const string TemporaryExt = ".tmp";
		internal const string DeletedExt = ".deleted";
		internal const string ErroneousExt = ".err";
		internal const string UnauthorizedBookUpload = "UnauthorizedBookUpload";
		internal const int FolderTmpDelayDays = 5;
		internal const int FolderDeletedDelayDays = 5;

		internal const int MaxConcurrentMiscSyncs = 10;
		internal const int MaxConcurrentUploads = 3;
		internal const int MaxConcurrentDownloads = 3;
		internal const int CardDeckSavingDelay = 15000;
		internal const int CardTreeSavingDelay = 15000;

		//
		// ALibrary common methods

		/// <summary>
		/// Gets from a library item (implementation-specific type) the corresponding device folder or library book folder, as appropriate
		/// </summary>
		/// <param name="item">The library item</param>
		/// <param name="folder">The device folder, if items is one, or the library book folder, if item is a book</param>
		/// <param name="folderName">The name of the folder</param>
		/// <param name="modificationTime">Output value containing the date and time that the folder has been modified</param>
		/// <param name="archivedBookSize">Output value containing the total size of book files in library, if the folder is a book</param>
		/// <returns>true if the folder is valid, false for a stray folder or file</returns>
		internal abstract bool GetBookFolderData(object item, out string folderName, out SFolder folder, out DateTime modificationTime, out long archivedBookSize);

		/// <summary>
		/// Quota and uploaded size start at -1 until a quota is obtained. The three settings below
		/// are copied into backing fields directly, because the property setters would persist them
		/// again and start authentication during construction.
		/// </summary>
		protected ALibrary(CardTree2 cardTree, StorageFolder libraryFolder)
		{
			lastErrorCode = "";
			libraryStorageQuota = new SLibraryStorageQuota(-1L, -1L);
			LibraryStorageUploadedSize = -1L;

			this.CardTree = cardTree;
			this.LibraryFolder = libraryFolder;

			// The library counts as attached whenever a library folder name has been persisted;
			// the root folder itself is opened later by EnsureLibraryConnectivitySilentlyAsync.
			isAttached = AppSettings.Application_libraryFolderName != "";
			isAutomaticSynchronizationEnabled = AppSettings.Application_isSynchronizationEnabled;
			isSynchronizationMeteredEnabled = AppSettings.Application_isMeteredSynchronizationEnabled;

			UpdateCachedCardsFromDeviceRequests = new List<ALibraryRequest>();
			SynchronizeLibraryRequests = new List<ALibraryRequest>();
			SaveCardDeckRequests = new List<ALibraryRequest>();
			SaveCardTreeRequests = new List<ALibraryRequest>();
			SaveBookCardOnDeviceRequests = new List<ALibraryRequest>();
			SaveBookCardInLibraryRequests = new List<ALibraryRequest>();
			UploadToLibraryRequests = new List<ALibraryRequest>();
			DownloadFromLibraryRequests = new List<ALibraryRequest>();
			RemoveFromDeviceRequests = new List<ALibraryRequest>();
			DeleteBookRequests = new List<ALibraryRequest>();
			SaveAndSynchronizeMarksRequests = new List<ALibraryRequest>();
			LoadCardFromLibraryRequests = new List<ALibraryRequest>();

			// Both are static platform events holding this instance's handlers, so the library
			// stays referenced for as long as it remains subscribed.
			Windows.Storage.ApplicationData.Current.DataChanged += OnLibraryDataChanged;
			NetworkConnectionStatus.UpdateStatusWithDescription();
			Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged += OnNetworkStatusChange;
		}

		/// <summary>
		/// Searches from the end, so the most recently added request with the key wins; a request
		/// that expects duplicates is told it was reused before being returned. Returns null when
		/// no request matches.
		/// </summary>
		internal static ALibraryRequest GetExistingRequest(List<ALibraryRequest> requests, string key)
		{
			for (int i = requests.Count - 1; i >= 0; --i)
			{
				if (requests[i].Key == key)
				{
					ALibraryRequest request = requests[i];
					if (request.DuplicationsExpected)
						request.Duplicate();
					return request;
				}
			}

			return null;
		}

		/// <summary>
		/// Monitors a list of execution requests until all progress is completely finished.
		/// </summary>
		/// <param name="bookKeys">The keys of the relevant books, or null to wait for every cancelable request</param>
		/// <remarks>
		/// The distinction between this methods and WaitRequestsCompletion is that this one only blocks while working or if canceled during execution
		/// to allow the currently active work to continue, cancel or tidy up gracefully.
		/// </remarks>
		/// <returns>true if all related execution finished without errors, otherwise false</returns>
		internal Task<bool> WaitPendingSyncRequestsAsync(string[] bookKeys)
		{
			// Collects without cancelling or starting anything, then waits for every matching
			// request to finish.
			return ALibrary.WaitAllTasksAsync(CollectPendingSyncRequests(bookKeys, false));
		}

		/// <summary>
		/// A null key array means every request in the sync queues. An empty array leaves tasks
		/// null, which WaitAllTasksAsync treats as success.
		/// </summary>
		internal List<Task<Task<bool>>> CollectPendingSyncRequests(string[] bookKeys, bool cancelPendingSyncRequests)
		{
			List<Task<Task<bool>>> tasks = null;

			if (bookKeys == null)
				tasks = CollectPendingSyncRequests(null, cancelPendingSyncRequests, tasks);
			else
				for (int i = 0; i < bookKeys.Length; i++)
					tasks = CollectPendingSyncRequests(bookKeys[i], cancelPendingSyncRequests, tasks);

			return tasks;
		}

		/// <summary>
		/// Only the seven cloud-related queues are searched; device-side saves, deck and tree
		/// saves, cached-card updates and device removals are not waited for here.
		/// </summary>
		internal List<Task<Task<bool>>> CollectPendingSyncRequests(string key, bool cancelPendingSyncRequests, List<Task<Task<bool>>> tasks)
		{
			if (tasks == null)
				tasks = new List<Task<Task<bool>>>();

			CollectRequests(key, SynchronizeLibraryRequests, cancelPendingSyncRequests, false, tasks);
			CollectRequests(key, SaveBookCardInLibraryRequests, cancelPendingSyncRequests, false, tasks);
			CollectRequests(key, LoadCardFromLibraryRequests, cancelPendingSyncRequests, false, tasks);
			CollectRequests(key, SaveAndSynchronizeMarksRequests, cancelPendingSyncRequests, false, tasks);
			CollectRequests(key, UploadToLibraryRequests, cancelPendingSyncRequests, false, tasks);
			CollectRequests(key, DownloadFromLibraryRequests, cancelPendingSyncRequests, false, tasks);
			CollectRequests(key, DeleteBookRequests, cancelPendingSyncRequests, false, tasks);

			return tasks;
		}

		/// <summary>
		/// True only when all twelve queues are empty; DetachFromLibrary uses this to refuse
		/// detaching while work is pending.
		/// </summary>
		internal bool AreAllRequestsCompleted { get { return UpdateCachedCardsFromDeviceRequests.Count == 0 && SynchronizeLibraryRequests.Count == 0 && SaveCardDeckRequests.Count == 0 && SaveCardTreeRequests.Count == 0 && SaveBookCardOnDeviceRequests.Count == 0 && SaveBookCardInLibraryRequests.Count == 0 && UploadToLibraryRequests.Count == 0 && DownloadFromLibraryRequests.Count == 0 && RemoveFromDeviceRequests.Count == 0 && DeleteBookRequests.Count == 0 && SaveAndSynchronizeMarksRequests.Count == 0 && LoadCardFromLibraryRequests.Count == 0; } }

		/// <summary>
		/// A null key matches every request. Cancelling takes precedence over starting, and
		/// matching requests stay in the list either way; each contributes its
		/// ExecutionStarterTask, a task that yields the execution task once it has begun.
		/// </summary>
		private void CollectRequests(string key, List<ALibraryRequest> requests, bool cancelPendingSyncRequests, bool startExecutionNow, List<Task<Task<bool>>> tasks)
		{
			lock (requests)
			{
				for (int i = 0; i < requests.Count; i++)
					if (key == null || key == requests[i].Key)
					{
						if (cancelPendingSyncRequests)
							requests[i].Cancel();

						else if (startExecutionNow)
						{
							// Identified by reference to the marks list, whose entries are cast to
							// the marks request type. The sync part is cancelled first so that
							// starting it now only performs the local save.
							if (requests == SaveAndSynchronizeMarksRequests)
								((RequestSaveAndSynchronizeMarks)requests[i]).CancelSyncOnly();
							requests[i].StartExecution();
						}

						tasks.Add(requests[i].ExecutionStarterTask);
					}
			}
		}

		internal Task<bool> WaitRequestsCompletion(string key, List<ALibraryRequest> requests)
		{
			List<Task<Task<bool>>> tasks = new List<Task<Task<bool>>>();
			CollectRequests(key, requests, false, false, tasks);
			return ALibrary.WaitAllTasksAsync(tasks);
		}

		/// <summary>
		/// Awaits all starter tasks first to obtain the execution tasks, then awaits each execution
		/// in turn and counts false results. For results true, false, true the count is 1 and the
		/// method returns false; an exception from any task propagates to the caller. A null
		/// collection returns true.
		/// </summary>
		internal static async Task<bool> WaitAllTasksAsync(IEnumerable<Task<Task<bool>>> completionTasks)
		{
			if (completionTasks != null)
			{
				Task<bool>[] innerTasks = await Task.WhenAll(completionTasks);
				int failures = 0;

				foreach (Task<bool> innerTask in innerTasks)
					if (!await innerTask)
						++failures;

				return failures == 0;
			}
			else
				return true;

		}

		/// <summary>
		/// Starts the four local-save queues immediately (marks lose their sync part) and cancels
		/// every other queue, then waits for all of them. Saves are collected before cancellations
		/// so they are already running when the cancelled work winds down.
		/// </summary>
		internal Task<bool> SaveStateAsync(string callerName)
		{
			List<Task<Task<bool>>> tasks = new List<Task<Task<bool>>>();

			CollectRequests(null, SaveAndSynchronizeMarksRequests, false, true, tasks);
			CollectRequests(null, SaveBookCardOnDeviceRequests, false, true, tasks);
			CollectRequests(null, SaveCardDeckRequests, false, true, tasks);
			CollectRequests(null, SaveCardTreeRequests, false, true, tasks);

			CollectRequests(null, LoadCardFromLibraryRequests, true, false, tasks);
			CollectRequests(null, UpdateCachedCardsFromDeviceRequests, true, false, tasks);
			CollectRequests(null, SynchronizeLibraryRequests, true, false, tasks);
			CollectRequests(null, SaveBookCardInLibraryRequests, true, false, tasks);
			CollectRequests(null, UploadToLibraryRequests, true, false, tasks);
			CollectRequests(null, DownloadFromLibraryRequests, true, false, tasks);
			CollectRequests(null, RemoveFromDeviceRequests, true, false, tasks);
			CollectRequests(null, DeleteBookRequests, true, false, tasks);

			AnalyticsTracker.CountRequestFlushAll();

			return ALibrary.WaitAllTasksAsync(tasks);
		}

		/// <summary>
		/// Iterates backwards because matching requests are removed during the loop. The starter
		/// task is captured before cancelling so callers can still wait for the request to tidy up;
		/// a null key array matches everything.
		/// </summary>
		private void CancelRequests(string[] bookKeys, List<ALibraryRequest> requests, List<Task<Task<bool>>> tasks)
		{
			lock (requests)
			{
				for (int i = requests.Count - 1; i >= 0; --i)
					if (bookKeys == null || Array.IndexOf(bookKeys, requests[i].Key) >= 0)
					{
						tasks.Add(requests[i].ExecutionStarterTask);
						requests[i].Cancel();
						requests.RemoveAt(i);
					}
			}
		}

		/// <summary>
		/// Empties all twelve queues for the given keys, or for every key when null.
		/// </summary>
		internal Task<bool> CancelAllRequestsAsync(string[] bookKeys)
		{
			List<Task<Task<bool>>> tasks = new List<Task<Task<bool>>>();

			CancelRequests(bookKeys, UpdateCachedCardsFromDeviceRequests, tasks);
			CancelRequests(bookKeys, SynchronizeLibraryRequests, tasks);
			CancelRequests(bookKeys, SaveCardDeckRequests, tasks);
			CancelRequests(bookKeys, SaveCardTreeRequests, tasks);
			CancelRequests(bookKeys, SaveBookCardOnDeviceRequests, tasks);
			CancelRequests(bookKeys, SaveBookCardInLibraryRequests, tasks);
			CancelRequests(bookKeys, UploadToLibraryRequests, tasks);
			CancelRequests(bookKeys, DownloadFromLibraryRequests, tasks);
			CancelRequests(bookKeys, RemoveFromDeviceRequests, tasks);
			CancelRequests(bookKeys, DeleteBookRequests, tasks);
			CancelRequests(bookKeys, SaveAndSynchronizeMarksRequests, tasks);
			CancelRequests(bookKeys, LoadCardFromLibraryRequests, tasks);

			AnalyticsTracker.CountRequestCancelAll();
			return ALibrary.WaitAllTasksAsync(tasks);
		}

		/// <summary>
		/// Cancels the eight cloud-related queues, including device removals and loading cards from
		/// the library, and leaves cached-card updates, deck, tree and device card saves running.
		/// </summary>
		internal Task<bool> CancelSyncRequestsAsync(string[] bookKeys)
		{
			List<Task<Task<bool>>> tasks = new List<Task<Task<bool>>>();

			CancelRequests(bookKeys, SynchronizeLibraryRequests, tasks);
			CancelRequests(bookKeys, SaveBookCardInLibraryRequests, tasks);
			CancelRequests(bookKeys, UploadToLibraryRequests, tasks);
			CancelRequests(bookKeys, DownloadFromLibraryRequests, tasks);
			CancelRequests(bookKeys, RemoveFromDeviceRequests, tasks);
			CancelRequests(bookKeys, DeleteBookRequests, tasks);
			CancelRequests(bookKeys, SaveAndSynchronizeMarksRequests, tasks);
			CancelRequests(bookKeys, LoadCardFromLibraryRequests, tasks);

			AnalyticsTracker.CountRequestCancelSync();
			return ALibrary.WaitAllTasksAsync(tasks);
		}

		/// <summary>
		/// Unlike CancelRequests, matching requests are cancelled but left in their list, a null
		/// key array does nothing at all, and tasks may be null when the caller does not want to
		/// wait.
		/// </summary>
		private void CancelPendingBookRequestsBeforeDeletion(List<ALibraryRequest> requests, string[] bookKeys, List<Task<Task<bool>>> tasks)
		{
			if (bookKeys != null)
				lock (requests)
				{
					for (int i = 0; i < requests.Count; i++)
						for (int j = 0; j < bookKeys.Length; j++)
							if (requests[i].Key == bookKeys[j])
							{
								if (tasks != null)
									tasks.Add(requests[i].ExecutionStarterTask);
								requests[i].Cancel();
							}
				}
		}

		/// <summary>
		/// Covers the six queues that work on individual book files or cards; library-wide
		/// synchronization, deck and tree saves, device removals and deletions are left alone.
		/// </summary>
		internal void CancelAllPendingBookRequestsBeforeDeletion(string[] bookKeys, List<Task<Task<bool>>> tasks)
		{
			CancelPendingBookRequestsBeforeDeletion(SaveBookCardOnDeviceRequests, bookKeys, tasks);
			CancelPendingBookRequestsBeforeDeletion(SaveBookCardInLibraryRequests, bookKeys, tasks);
			CancelPendingBookRequestsBeforeDeletion(UploadToLibraryRequests, bookKeys, tasks);
			CancelPendingBookRequestsBeforeDeletion(DownloadFromLibraryRequests, bookKeys, tasks);
			CancelPendingBookRequestsBeforeDeletion(SaveAndSynchronizeMarksRequests, bookKeys, tasks);
			CancelPendingBookRequestsBeforeDeletion(LoadCardFromLibraryRequests, bookKeys, tasks);
		}

		/// <summary>
		/// Returns either the new book key or a message key describing the failure, both passed
		/// through HtmlBridge.OutStr; the input strings are transformed in place by
		/// HtmlBridge.InStr first. A local file is used when given, otherwise the URL is downloaded
		/// into the cache folder.
		/// </summary>
		internal static async Task<string> DownloadBookAsync(string sourceUrl, StorageFile sourceFile, string externalCoverUrl, CardTree2 cardTree, StorageFolder libraryFolder, StorageFolder cacheFolder, System.Threading.CancellationToken ct = default)
		{
			HtmlBridge.InStr(ref sourceUrl, ref externalCoverUrl);
			string result;

			try
			{
				LocalSource source;
				if (sourceFile != null)
				{
					string mimeType = BookFileHelper.GetMimetypeFromFileName(sourceFile.Name);
					source = new LocalSource(null, sourceFile, mimeType);
				}
				else
					source = await BookFileHelper.DownloadFileAsync(sourceUrl, null, cacheFolder, ct);

				// The book key is the name of the folder created by UnpackBook.
				StorageFolder bookFolder = await BookFileHelper.UnpackBook(null, DateTime.Now, source, externalCoverUrl, libraryFolder, false, cardTree == null, false);
				string bookKey = bookFolder.Name;

				// Without a card tree the book is only unpacked; with one its card is created or
				// merged and, if automatic sync is allowed, a book with no library folder is
				// queued for upload, while one already in the library has its card reloaded and
				// its marks synchronized.
				if (cardTree != null)
				{
					ABookCard bookCard = await cardTree.Library.EnsureCardFromDeviceAsync(bookFolder);
					cardTree.UpdateCardOnDevice(bookCard, true);

					if (cardTree.Library.CanSynchronizeAutomatically)
						if (bookCard.libraryBookFolder.IsNull)
							RequestUploadToLibrary.AddRequest(cardTree.Library, bookKey).Forget();
						else
						{
							RequestLoadCardFromLibrary.AddRequest(cardTree.Library, bookKey, bookCard.libraryBookFolder, DateTime.Now).Forget();
							RequestSaveAndSynchronizeMarks.AddRequest(cardTree.Library, bookKey, false, false).Forget();
						}
				}

				result = bookKey;
			}
			catch (OperationCanceledException)
			{
				AnalyticsTracker.CountError(62);
				result = "library_loadCancelled";
			}
			catch (HttpRequestException)
			{
				AnalyticsTracker.CountError(63);
				result = "library_responseIsHtml";
			}
			catch (FormatException)
			{
				AnalyticsTracker.CountError(64);
				result = "library_bookIsEncrypted";
			}
			catch (InvalidDataException)
			{
				AnalyticsTracker.CountError(65);
				result = "library_unknownFormat";
			}
			catch (Exception)
			{
				AnalyticsTracker.CountError(66);
				result = "library_unspecifiedError";
			}

			return HtmlBridge.OutStr(result);
		}

		/// <summary>
		/// Resetting the sync time to DateTime.MinValue makes the elapsed time in
		/// EnsurePeriodicSynchronization exceed any interval, so the next check queues a library
		/// synchronization; cached cards are refreshed from the device right away.
		/// </summary>
		private void OnLibraryDataChanged(ApplicationData sender, object args)
		{
			AppSettings.Application_syncTime = DateTime.MinValue;
			RequestUpdateCachedCardsFromDevice.AddRequest(this, true);
			AnalyticsTracker.CountSignalDataChanged();
		}

		/// <summary>
		/// The keys are parked in the static fields before the metered check. On a metered
		/// connection the method returns false without downloading and leaves the keys for
		/// DownloadFromLibraryConfirmedAsync.
		/// </summary>
		internal async Task<bool> DownloadFromLibraryAsync(string[] bookKeys)
		{
			if (!NetworkConnectionStatus.UpdateStatusWithDescription())
			{
				HtmlBridge.ShowOkMessage("lib_msg_downloadNoConnection");
				return false;
			}

			bookKeysToDownload = bookKeys;
			libraryToDownload = this;

			if (NetworkConnectionStatus.IsMetered)
			{
				HtmlBridge.ShowDialog("lib_msg_downloadOnMeteredConnection", null, true, "btn_yes", "CardTree", "downloadFromLibraryConfirmed", "");
				return false;
			}

			return await DownloadFromLibraryConfirmedAsync();
		}

		/// <summary>
		/// Consumes the parked keys and library once by nulling the fields, so a repeated
		/// confirmation returns false. Any exception, including one from authentication or
		/// connection, is swallowed and reported as false.
		/// </summary>
		internal static async Task<bool> DownloadFromLibraryConfirmedAsync()
		{
			if (bookKeysToDownload == null)
				return false;

			bool success = false;
			string[] keys = bookKeysToDownload;
			bookKeysToDownload = null;
			ALibrary library = libraryToDownload;
			libraryToDownload = null;

			HtmlBridge.ShowCloudDialogIfInLibraryView(keys.Length);

			try
			{
				await library.AuthenticateAccessToLibraryWithUserInteractionAsync();

				// Interactive authentication must leave a token and the library root must be
				// reachable; otherwise no download request is queued.
				bool proceed = library.IsAccessTokenAvailable;
				if (proceed)
					if (!await library.EnsureLibraryConnectivitySilentlyAsync(false))
						proceed = false;

				if (proceed)
					success = await RequestDownloadFromLibrary.AddRequests(library, keys);
			}
			catch (Exception)
			{
			}

			return success;
		}

		/// <summary>
		/// Re-keys a book whose folder name is not yet an MD5 key to the key computed from its
		/// source file, renaming the folder or merging it into an existing folder with that key.
		/// Returns false when the book was merged or an existing uploaded card was brought back
		/// offline, and true otherwise, including when the folder already has an MD5 key or the
		/// book file is not found.
		/// </summary>
		internal async Task<bool> EnsureMD5BookKeyAsync(ABookCard book, StorageFolder bookFolder, BookManifest2 bookManifest)
		{
			bool updateByPath = true;
			string oldKey = bookFolder.Name;

			if (!BookFileHelper.IsMd5Key(oldKey))
			{
				StorageFile bookFile = await BookFileHelper.FindBookFileAsync(bookFolder, bookManifest.SourceFileName);

				if (bookFile == null)
					AnalyticsTracker.CountError(123);
				else
				{
					bool reviseStyle = false;

					// A first section named "PDF" skips the style check; otherwise style support
					// is marked for disabling unless some section already starts with the
					// original-CSS wrapper.
					if (bookManifest.Sections[0] != "PDF")
					{
						reviseStyle = true;

						UInt32 i;
						for (i = 0; i < bookManifest.Sections.Length; i++)
						{
							if ((await Windows.Storage.FileIO.ReadTextAsync((StorageFile)await bookFolder.TryGetItemAsync(bookManifest.Sections[i]))).StartsWith("<section><style id=\"bbz-original-css\">"))
							{
								reviseStyle = false;
								break;
							}
						}
					}

					// The manifest is rewritten only when the found file name differs from the
					// recorded one or the style flag must be set, avoiding a device write on every
					// call.
					if (bookManifest.SourceFileName != bookFile.Name || reviseStyle)
					{
						bookManifest.SourceFileName = bookFile.Name;
						bookManifest.StyleSupportShouldBeDisabled = reviseStyle;
						await bookManifest.SaveOnDevice(bookFolder);
					}

					// The card is saved into the old folder before the folder is renamed or
					// deleted below.
					await book.SaveOnDeviceAsync(this.LibraryFolder);

					// Compute MD5 key and rename book folder
					IBuffer sourceData = await Windows.Storage.FileIO.ReadBufferAsync(bookFile);
					// The key is computed over the entire source file contents, so identical files
					// from different sources end up with the same key.
					string md5Key = BookFileHelper.ComputeBookKey(sourceData);
					AnalyticsTracker.CountMd5Books();

					IStorageItem item = await this.LibraryFolder.TryGetItemAsync(md5Key);

					if (item == null)
					{
						await bookFolder.RenameAsync(md5Key, Windows.Storage.NameCollisionOption.ReplaceExisting);

						ABookCard existingMd5Mark = (ABookCard)CardTree.CardDeck.Get(md5Key);

						// A card already known under the MD5 key that was uploaded but not kept
						// offline now has a local folder again, so it is marked offline instead of
						// relying on the renamed path.
						if (existingMd5Mark != null && !existingMd5Mark.IsAvailableOffLine && existingMd5Mark.WasUploadedToCloud)
						{
							existingMd5Mark.IsAvailableOffLine = true;
							updateByPath = false;
						}
					}

					else
					{
						StorageFolder existingMd5BookFolder = (StorageFolder)item;

						// Merge marks from designated book with existing marks
						List<MarkCard> referenceMarks = await MarkCollection.LoadAsync(bookFolder, null);
						List<MarkCard> existingMd5Marks = await MarkCollection.LoadAsync(existingMd5BookFolder, null);

						// If the book being re-keyed has no marks, nothing is copied and the
						// existing folder's marks stay as they are.
						if (referenceMarks != null)
							if (existingMd5Marks == null)
							{
								// No marks in existing book, just copy marks
								await BookFileHelper.CopyFile("Marks.json", bookFolder, existingMd5BookFolder);
							}
							else
							{
								bool changed, updated;
								List<MarkCollection.VoiceRecordAction> voiceActions;
								MarkCollection.MergeMarks(referenceMarks, existingMd5Marks, bookManifest.Sections, out changed, out updated, out voiceActions);

								// The existing marks file is rewritten only when MergeMarks
								// reports that the existing list was updated.
								if (updated)
								{
									// If more marks, overrides existing mark file
									StringWriter writer = new StringWriter();
									MarkCollection.WriteMarkList(new JsonWriter(writer), existingMd5Marks);

									await BookFileHelper.CreateFileByPathAsync(existingMd5BookFolder, "Marks.json", writer.ToString());
								}
							}

						// Delete designated library book
						await bookFolder.DeleteAsync(Windows.Storage.StorageDeleteOption.PermanentDelete);
						AnalyticsTracker.CountMd5Duplicate();
						updateByPath = false;
					}

					// Both paths end with the deck mapping the old key to the MD5 key, done under
					// the deck lock.
					lock (CardTree.CardDeck)
						CardTree.CardDeck.RenameBookKey(oldKey, md5Key);
				}
			}

			return updateByPath;
		}

		/// <summary>
		/// Adds the bundled beginners book once, unless forced. The initialized flag is set only
		/// after success, so a failed attempt is retried on the next call; failures are counted and
		/// otherwise ignored.
		/// </summary>
		private async Task GetBeginnersBookAsync(bool force)
		{
			try
			{
				if (!force && AppSettings.Application_initialized)
					return;

				StorageFile beggineresBookFile = await StorageFile.GetFileFromApplicationUriAsync(new Uri("ms-appx:///BeginnersBook/en-US/BeginnersBook.epub"));

				AnalyticsTracker.CountAddBookForBeginners();
				// Passing the card tree makes DownloadBookAsync create the card, which is then
				// looked up to place it in the most-recently-used list.
				string bookKey = await ALibrary.DownloadBookAsync(null, beggineresBookFile, null, CardTree, LibraryFolder, Windows.Storage.ApplicationData.Current.TemporaryFolder);

				ACard beginnersCard = CardTree.CardDeck.Get(bookKey);
				if (beginnersCard != null)
					CardTree.CardDeck.MruList.AddCard(beginnersCard);

				AppSettings.Application_initialized = true;
			}
			catch (Exception)
			{
				AnalyticsTracker.CountError(83);
				// Do nothing, this operation can be quitly ignored
			}
		}

		/// <summary>
		/// Reads the card deck first, then adds the beginners book so its card joins the loaded
		/// deck, and finally builds the folder tree from its file, or from null when the file is
		/// missing. Any failure clears the tree and reorders all cards. Returns the deck file, or
		/// null when it does not exist.
		/// </summary>
		internal async Task<StorageFile> LoadCachedCardDeckAndCardTreeAsync()
		{
			StorageFile treeFile = null;
			try
			{
				treeFile = (StorageFile)await LibraryFolder.TryGetItemAsync("LibraryMetadata.json");

				if (treeFile != null)
				{
					string json = await Windows.Storage.FileIO.ReadTextAsync(treeFile);
					CardTree.CardDeck.Read(this, json);
				}

				await GetBeginnersBookAsync(false);

				string tree = null;
				StorageFile folderTreeFile = (StorageFile)await LibraryFolder.TryGetItemAsync("LibraryFolderTree.json");

				if (folderTreeFile != null)
					tree = await Windows.Storage.FileIO.ReadTextAsync(folderTreeFile);

				CardTree.InilializeCardTree(tree);
				tree = null;
			}
			catch (Exception)
			{
				AnalyticsTracker.CountError(69);
				CardTree.ClearTree();
				CardTree.ReorderAllCards(true);
			}

			return treeFile;
		}

		/// <summary>
		/// Restore book cards that were backed up to cloud, unflagging them for removal from library
		/// </summary>
		/// <param name="bookKeys">Key of books to restore</param>
		/// <returns>true if succesul</returns>
		internal Task<bool> RestoreInLibraryAsync(string[] bookKeys)
		{
			List<Task<Task<bool>>> restorations = null;

			if (bookKeys != null)
			{
				restorations = new List<Task<Task<bool>>>();

				for (int i = 0; i < bookKeys.Length; i++)
				{
					ABookCard bookCard = (ABookCard)CardTree.CardDeck.Get(bookKeys[i]);
					if (bookCard != null && bookCard.WasUploadedToCloud)
					{
						bookCard.WasUploadedToCloud = false;
						CardTree.ValidateCardOnDevice(bookCard);
						restorations.Add(RequestUploadToLibrary.AddRequest(this, bookCard.Key));
					}
				}

				RequestSaveCardDeck.AddRequest(this).Forget();
			}

			return ALibrary.WaitAllTasksAsync(restorations);
		}

		/// <summary>
		/// Loads the card stored in the book folder and reconciles it with the deck's card of the
		/// same key by version. With deck version 5 and folder version 7 the deck card takes the
		/// folder's properties; with 7 and 5 the deck card is kept and rewritten to the device;
		/// equal versions keep the deck card.
		/// </summary>
		internal async Task<ABookCard> EnsureCardFromDeviceAsync(StorageFolder bookFolder)
		{
			string bookKey = bookFolder.Name;
			ABookCard oldCard = (ABookCard)CardTree.CardDeck.Get(bookKey);
			ABookCard newCard = await ABookCard.LoadAsync(this, bookFolder);

			// No card file in the folder: one is built from the manifest and saved to the device,
			// or, without a manifest, the stale deck card is removed and null is returned.
			if (newCard == null)
			{
				BookManifest2 manifest = await BookManifest2.LoadFromDeviceAsync(bookFolder);
				if (manifest != null)
				{
					// TransferToBookCard may update and return the existing card, which is then
					// not added a second time.
					newCard = manifest.TransferToBookCard(CardTree, oldCard, bookKey);
					if (newCard != oldCard)
						CardTree.CardDeck.Add(newCard);

					RequestSaveBookCardOnDevice.AddRequest(this, bookKey).Forget();
				}
				else
				{
					AnalyticsTracker.CountError(72);
					if (oldCard != null)
						CardTree.CardDeck.RemoveCard(oldCard);
				}
			}

			else
			{
				long newVersion = newCard.Version;

				if (oldCard == null)
					CardTree.CardDeck.Add(newCard);
				else
				{
					long oldVersion = oldCard.Version;

					if (oldVersion == newVersion) // Card needed from device is already available offline
						newCard = oldCard;

					else if (oldVersion < newVersion) // Transfer needed data from cloud and upate existing book card and metadata folder in deck
					{
						oldCard.CopyPropertiesFrom(newCard, newCard.TimeModified);
						newCard = oldCard;
					}

					else // Overwrite library card and metadata folder in deck, folder obtained from device may have invalid or insufficient metadata
					{
						RequestSaveBookCardOnDevice.AddRequest(this, bookKey).Forget();
						newCard = oldCard;
					}
				}
			}

			// Callers stored the book in device deck, now mark it available offline
			if (newCard != null)
				if (!newCard.IsAvailableOffLine)
					newCard.IsAvailableOffLine = true;

			return newCard;
		}

		//
		// ALibrary cloud-related properties

		internal bool IsAttached { get { return isAttached; } }

		internal bool IsAccessTokenAvailable { get { return accessToken != null; } }

		/// <summary>
		/// Setting the token also records when it was obtained.
		/// </summary>
		protected string AccessToken { get { return accessToken; } set { accessToken = value; accessTokenRequestTime = DateTime.Now; } }

		internal void ClearAccessToken() { accessToken = null; accessTokenRequestTime = DateTime.MinValue; }

		internal bool IsUserConsentNotGranted { get { return isUserConsentNotGranted; } set { isUserConsentNotGranted = value; } }

		/// <summary>
		/// Connected once EnsureLibraryConnectivitySilentlyAsync has stored a non-null root folder;
		/// DetachFromLibrary resets it.
		/// </summary>
		internal bool IsLibraryConnected { get { return !libraryRootFolder.IsNull; } }

		/// <summary>
		/// Metered connections are allowed only when metered synchronization is enabled; every
		/// other condition must hold as well.
		/// </summary>
		internal bool CanSynchronizeAutomatically { get { return IsAttached && IsAutomaticSynchronizationEnabled && NetworkConnectionStatus.IsConnected && !IsUserConsentNotGranted && (!NetworkConnectionStatus.IsMetered || IsSynchronizationMeteredEnabled) ; } }

		private bool isAttached;

		private bool isAutomaticSynchronizationEnabled;

		/// <summary>
		/// Acts only on a real change and persists it. Enabling starts interactive authentication
		/// only when automatic sync is allowed right now; if authentication succeeds but no token
		/// or library root results, the property switches itself back off, which cancels sync
		/// requests, and tells the user. A faulted or false authentication leaves the setting on.
		/// Disabling cancels all sync requests.
		/// </summary>
		internal bool IsAutomaticSynchronizationEnabled
		{
			get { return isAutomaticSynchronizationEnabled; }
			set
			{
				if (isAutomaticSynchronizationEnabled != value)
				{
					isAutomaticSynchronizationEnabled = value;
					AppSettings.Application_isSynchronizationEnabled = value;

					if (value)
					{
						if (CanSynchronizeAutomatically)
							AuthenticateAccessToLibraryWithUserInteractionAsync().ContinueWith(async success =>
							{
								if (success.Status == TaskStatus.RanToCompletion && success.Result)
								{
									bool proceed = IsAccessTokenAvailable;
									if (proceed)
										if (!await EnsureLibraryConnectivitySilentlyAsync(false))
											proceed = false;

									if (proceed)
										await RequestSynchronizeLibrary.AddRequest(this, true);

									else
									{
										IsAutomaticSynchronizationEnabled = false;
										HtmlBridge.ShowOkMessage("lib_msg_syncAutoDisabled");
									}
								}
							});
					}
					else
						CancelSyncRequestsAsync(null).Forget();
				}
			}
		}

		private bool isSynchronizationMeteredEnabled;

		/// <summary>
		/// Same flow as automatic synchronization, except enabling authenticates without checking
		/// CanSynchronizeAutomatically, and a connection failure turns off automatic
		/// synchronization rather than this setting. Disabling cancels all sync requests even on an
		/// unmetered connection.
		/// </summary>
		internal bool IsSynchronizationMeteredEnabled
		{
			get { return isSynchronizationMeteredEnabled; }
			set
			{
				if (isSynchronizationMeteredEnabled != value)
				{
					isSynchronizationMeteredEnabled = value;
					AppSettings.Application_isMeteredSynchronizationEnabled = value;
					if (isSynchronizationMeteredEnabled)
						AuthenticateAccessToLibraryWithUserInteractionAsync().ContinueWith(async success =>
						{
							if (success.Status == TaskStatus.RanToCompletion && success.Result)
							{
								bool proceed = IsAccessTokenAvailable;
								if (proceed)
									if (!await EnsureLibraryConnectivitySilentlyAsync(false))
										proceed = false;

								if (proceed)
									await RequestSynchronizeLibrary.AddRequest(this, true);

								else
								{
									IsAutomaticSynchronizationEnabled = false;
									HtmlBridge.ShowOkMessage("lib_msg_syncAutoDisabled");
								}
							}
						});
					else
						CancelSyncRequestsAsync(null).Forget();
				}
			}
		}

		private SFolder libraryRootFolder;

		internal SFolder LibraryRootFolder { get { return libraryRootFolder; } }

		//
		// ALibrary common asynchronous methods

		internal virtual async Task DeleteFolderAsync(SFolder folder)
		{
			throw new Exception("Must be overriden");
		}

		internal virtual async Task DeleteFileAsync(SFile file)
		{
			throw new Exception("Must be overriden");
		}

		internal virtual async Task<IEnumerable<object>> GetFolderItemsAsync(SFolder folder)
		{
			throw new Exception("Must be overriden");
		}

		/// <summary>
		/// Cancels every cloud-related queue, exactly as CancelSyncRequestsAsync with a null key
		/// array.
		/// </summary>
		internal Task<bool> StopCurrentSynchronizationAsync()
		{
			return CancelSyncRequestsAsync(null);
		}

		/// <summary>
		/// Cancels and removes only download requests, then waits for them to wind down.
		/// </summary>
		internal Task<bool> StopDownloadAsync()
		{
			List<Task<Task<bool>>> tasks = new List<Task<Task<bool>>>();
			CancelRequests(null, DownloadFromLibraryRequests, tasks);
			return ALibrary.WaitAllTasksAsync(tasks);
		}

		//
		// ALibrary storage-related properties and members

		protected SLibraryStorageQuota libraryStorageQuota;

		/// <summary>
		/// -1 until a quota has been obtained.
		/// </summary>
		internal long LibraryStorageQuotaSize { get { return libraryStorageQuota.Quota; } }

		internal long LibraryStorageAvailableSize { get { return libraryStorageQuota.Available; } }

		internal long LibraryStorageUploadedSize;

		/// <summary>
		/// The base resets the quota to its default value and then throws; a derived library has to
		/// override it.
		/// </summary>
		internal virtual async Task UpdateStorageQuota()
		{
			libraryStorageQuota = new SLibraryStorageQuota();
			throw new Exception("Must be overriden");
		}

		//
		// ALibrary synchronizatioon-related members

		internal void CheckLibraryException(Exception error)
		{
			LibraryException libraryException = error as LibraryException;
			if (libraryException != null)
			{
				if (libraryException.ErrorCode == "resource_quota_exceeded")
				{
					AnalyticsTracker.CountError(136);
					CancelSync();
					List<string> offlineBooksNotInLibrary = new List<string>();

					lock (CardTree.CardDeck)
					{
						foreach (ABookCard bookCard in CardTree.CardDeck.Cards)
							if (!bookCard.IsFoundOnCloud && bookCard.IsAvailableOffLine)
								offlineBooksNotInLibrary.Add(bookCard.Key);
					}

					CardTree.FireLibraryOverflowNotification(libraryException.ErrorCode, offlineBooksNotInLibrary.ToArray());
					UpdateStorageQuota().Forget();
				}
				else if (libraryException.ErrorCode == "request_throttled")
				{
					AnalyticsTracker.CountError(137);
					CancelSync();
					CardTree.FireLibraryThrottledNotification();
				}
				else if (libraryException.ErrorCode == "request_token_expired")
				{
					AnalyticsTracker.CountError(142);
					CancelSync();
				}
				else
				{
					AnalyticsTracker.CountError(138);
					lastErrorCode = libraryException.ErrorCode + ": " + error.Message;
				}
			}
			else
			{
				AnalyticsTracker.CountError(139);
				lastErrorCode = error.Message;
			}

			++recentSyncErrorCount;
			if (recentSyncErrorCount > MaxErrorCountBeforeCancel)
			{
				AnalyticsTracker.CountError(140);
				recentSyncErrorCount = 0;
				CancelSync();
			}

			ClearAccessToken();
		}

		/// <summary>
		/// Turning automatic sync off already cancels the sync requests through its setter, so they
		/// are cancelled directly only when it was off.
		/// </summary>
		private void CancelSync()
		{
			if (IsAutomaticSynchronizationEnabled)
				IsAutomaticSynchronizationEnabled = false;

			else
				CancelSyncRequestsAsync(null).Forget();
		}

		/// <summary>
		/// The base reports success without doing anything; derived libraries supply the real
		/// authentication.
		/// </summary>
		internal virtual async Task<bool> AuthenticateAccessToLibrarySilentAsync()
		{
			return true;
		}

		internal virtual async Task<bool> AuthenticateAccessToLibraryWithUserInteractionAsync()
		{
			return true;
		}

		internal virtual async Task<SFolder> OpenOrCreateLibrarySilentlyAsync(string libraryFolderName)
		{
			throw new Exception("Must be overriden");
		}

		/// <summary>
		/// Ensures that the library is attached, open and connected and the library root folder has been initialized
		/// </summary>
		/// <remarks>
		/// If the library has not been attached, or not logged in, or the structure has not been created then one attempt is made, silently, without user interaction.
		/// </remarks>
		/// <returns>true if the library is connected, false otherwise</returns>
		internal async Task<bool> EnsureLibraryConnectivitySilentlyAsync(bool allowLibraryAttachment)
		{
			if (libraryRootFolder.IsNull)
			{
				bool wasAttached = IsAttached;

				if (wasAttached || allowLibraryAttachment)
				{
					using (CloudTransaction transaction = new CloudTransaction(this))
					{
						// The library always lives under this fixed folder name, which is
						// persisted on success and marks the library as attached.
						libraryRootFolder = await OpenOrCreateLibrarySilentlyAsync("BookBazaarLibrary");
						SFolder psTest_libraryRootFolder = LibraryRootFolder;
						if (!psTest_libraryRootFolder.IsNull)
						{
							AppSettings.Application_libraryFolderName = "BookBazaarLibrary";
							isAttached = true;

							if (!wasAttached)
								AnalyticsTracker.CountCreateLibrary();
						}
						else if (AppSettings.Application_libraryFolderName != "" || IsAttached)
							AnalyticsTracker.CountError(47);
					}
				}
			}

			SFolder psTest_nonNullLibraryRootFolder = LibraryRootFolder;
			return !psTest_nonNullLibraryRootFolder.IsNull;
		}

		/// <summary>
		/// Queues a full synchronization when automatic sync is allowed and the configured interval
		/// has passed since the recorded sync time.
		/// </summary>
		internal void EnsurePeriodicSynchronization()
		{
			if (CanSynchronizeAutomatically && DateTime.Now - AppSettings.Application_syncTime > AppSettings.Application_syncInterval)
				RequestSynchronizeLibrary.AddRequest(this, true).Forget();
		}

		/// <summary>
		/// When attached and online but not connected, authenticates silently, connects, and waits
		/// for a library synchronization to finish: the first await gets the execution task once
		/// the request starts, the second waits for its result. Returns false if still not
		/// connected, otherwise the card's own mapping result.
		/// </summary>
		internal async Task<bool> EnsureLibraryToCloudMappingAsync(ABookCard bookCard)
		{
			if (IsAttached && NetworkConnectionStatus.IsConnected && !IsLibraryConnected)
				if (await AuthenticateAccessToLibrarySilentAsync())
					if (await EnsureLibraryConnectivitySilentlyAsync(false))
						await await RequestSynchronizeLibrary.AddRequest(this, false);

			if (!IsLibraryConnected)
			{
				AnalyticsTracker.CountError(131);
				return false;
			}

			return await bookCard.EnsureCardToLibraryMappingAsync();
		}

		//
		// ALibrary network-related methods

		private void OnNetworkStatusChange(object sender)
		{
			try
			{
				NetworkConnectionStatus.UpdateStatusWithDescription();

				Task.Run(async () =>
				{
					if (await AuthenticateAccessToLibrarySilentAsync())
						await EnsureLibraryConnectivitySilentlyAsync(false);
				});
			}
			catch (Exception) { AnalyticsTracker.CountError(127); }
		}

		/// <summary>
		/// Refuses with false while requests are pending unless cancellation is allowed. Books are
		/// detached and attachment state cleared before signing out with the current provider and
		/// account ids, which are read as call arguments before the settings are nulled. Returns
		/// true when not attached at all.
		/// </summary>
		internal bool DetachFromLibrary(bool allowCancellation)
		{
			if (IsAttached)
			{
				if (!AreAllRequestsCompleted && !allowCancellation)
					return false;

				CancelSyncRequestsAsync(null).Forget();
				DetachBooksFromLibrary();
				AppSettings.Application_libraryFolderName = "";
				isAttached = false;
				libraryRootFolder = default(SFolder);

				SignOutAsync(AppSettings.User_provider_id, AppSettings.User_account_id).Forget();

				AppSettings.User_account_id = null;
				AppSettings.User_provider_id = null;

				AnalyticsTracker.CountDetachFromLibrary();
			}

			return true;
		}

		/// <summary>
		/// The base does nothing; derived libraries may sign out of their service.
		/// </summary>
		internal virtual async Task SignOutAsync(string providerId, string accountId)
		{
		}

		/// <summary>
		/// Every card loses its library mapping and sync errors. Uploaded cards kept offline are
		/// saved on the device without the uploaded flag, while cards not available offline are
		/// collected and removed after the loop, because the deck cannot be changed while it is
		/// being enumerated. The view is updated and the deck saved only if something changed.
		/// </summary>
		private void DetachBooksFromLibrary()
		{
			bool changed = false;
			List<ABookCard> removeBookCards = null;

			lock (CardTree.CardDeck)
			{
				foreach (ABookCard bookCard in CardTree.CardDeck.Cards)
				{
					bookCard.ClearLibraryMapping();

					if(bookCard.HasSyncErrors)
					{
						bookCard.ClearSyncErrors();
						changed = true;
					}

					if (bookCard.WasUploadedToCloud)
					{
						bookCard.WasUploadedToCloud = false;

						if (bookCard.IsAvailableOffLine)
						{
							changed = true;
							RequestSaveBookCardOnDevice.AddRequest(this, bookCard.Key).Forget();
						}
					}

					if (!bookCard.IsAvailableOffLine)
					{
						if (removeBookCards == null)
							removeBookCards = new List<ABookCard>();
						removeBookCards.Add(bookCard);
					}
				}
			}
			
			if (removeBookCards != null)
			{
				changed = true;
				CardTree.CardDeck.RemoveCards(removeBookCards);
			}

			if (changed)
				CardTree.UpdateViewAndSaveCardDeck(true);
		}
	}
}
