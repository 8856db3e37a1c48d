/*
 * Synchronizes the local card deck with the book folders found in the library's cloud root folder,
 * as a delayed request queued in SynchronizeLibraryRequests. When the library is connected but not
 * attached, it drops every card not available offline. When attached, it matches each cloud folder
 * to a card by name. It loads unknown books, clears the mapping of cards missing from the cloud,
 * and removes such cards unless they are offline. It gathers the follow-up requests it queues and
 * waits on them only after completing itself. The addSyncRequests flag gates the heavier work:
 * recording sync time, deleting stale folders, per-card sync requests and uploads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Core;

namespace Scriptorium
{
	internal sealed class RequestSynchronizeLibrary : ALibraryRequest
	{
		private bool addSyncRequests;

		private RequestSynchronizeLibrary(ALibrary Library, bool addSyncRequests)
			: base(Library, null)
		{
			this.addSyncRequests = addSyncRequests;
		}

		protected override ALibraryRequest Clone()
		{
			// A clone always asks for a full synchronization, whatever flag the original request
			// had.
			return new RequestSynchronizeLibrary(library, addSyncRequests: true);
		}

		/// <summary>
		/// Only one pending synchronize request exists per library, so a later caller's
		/// addSyncRequests value is ignored when a request is already queued.
		/// </summary>
		internal static Task<Task<bool>> AddRequest(ALibrary Library, bool addSyncRequests)
		{
			lock (Library.SynchronizeLibraryRequests)
			{
				ALibraryRequest existingRequest = ALibrary.GetExistingRequest(Library.SynchronizeLibraryRequests, null);
				if (existingRequest == null)
				{
					existingRequest = new RequestSynchronizeLibrary(Library, addSyncRequests);
					Library.SynchronizeLibraryRequests.Add(existingRequest);
					existingRequest.StartNextDelayedRequest(Library.SynchronizeLibraryRequests);
				}
				return existingRequest.ExecutionStarterTask;
			}
		}

		protected override string TypeName => "Synchronize";

		protected override async Task<bool> Execute()
		{
			List<Task<Task<bool>>> requestedTasks = new List<Task<Task<bool>>>();
			if (!IsCancelled)
			{
				try
				{
					library.recentSyncErrorCount = 0;
					// If the network check or the connection test fails, nothing is synchronized,
					// yet the request still counts as succeeded.
					if (NetworkConnectionStatus.UpdateStatusWithDescription() && library.IsLibraryConnected)
					{
						if (!library.IsAttached)
						{
							List<ABookCard> removedList = null;
							CardDeck cards = library.CardTree.CardDeck;
							lock (cards)
							{
								foreach (ABookCard card in library.CardTree.CardDeck.Cards)
								{
									if (!card.IsAvailableOffLine)
									{
										if (removedList == null)
										{
											removedList = new List<ABookCard>();
										}
										removedList.Add(card);
									}
								}
							}
							library.CardTree.CardDeck.RemoveCards(removedList);
						}
						else
						{
							if (addSyncRequests)
							{
								AppSettings.Application_syncTime = DateTime.Now;
							}
							bool addedRequests = false;
							int expectedBooks = 0;
							int foundBooks = 0;
							int loadedBooks = 0;
							CardDeck cards = library.CardTree.CardDeck;
							// Every card starts as not found on the cloud. The folder loop below
							// sets the flag back for matches, so the loop after it can spot cards
							// with no folder.
							lock (cards)
							{
								foreach (ABookCard card2 in library.CardTree.CardDeck.Cards)
								{
									card2.ClearSyncErrors();
									card2.IsFoundOnCloud = false;
									if (card2.IsAvailableOffLine)
									{
										expectedBooks++;
									}
								}
							}
							library.UpdateStorageQuota().Forget();
							bool unauthorizedMapped = false;
							library.LibraryStorageUploadedSize = 0L;
							SFolder currentLibraryFolder = library.LibraryRootFolder;
							// CloudFolders holds the folder list only for the duration of this
							// pass and is reset to null afterwards.
							library.CloudFolders = await currentLibraryFolder.GetBookFoldersAsync();
							if (!IsCancelled)
							{
								foreach (object item in library.CloudFolders)
								{
									if (!library.GetBookFolderData(item, out string name, out SFolder folder, out DateTime creationTime, out long storageSize))
									{
										continue;
									}
									// Folders ending in .tmp or .deleted that were created more
									// than five days ago are deleted without awaiting, and only on
									// a full sync. They still go through the usability check
									// below.
									if ((name.EndsWith(".tmp") && creationTime < DateTime.Now - new TimeSpan(5, 0, 0, 0)) || (name.EndsWith(".deleted") && creationTime < DateTime.Now - new TimeSpan(5, 0, 0, 0)))
									{
										if (addSyncRequests)
										{
											folder.DeleteFolderAsync().Forget();
										}
									}
									if (!BookFileHelper.IsUnusableFolder(name))
									{
										library.LibraryStorageUploadedSize += storageSize;
										ABookCard card3 = (ABookCard)library.CardTree.CardDeck.Get(name);
										if (card3 == null)
										{
											requestedTasks.Add(RequestLoadCardFromLibrary.AddRequest(library, name, folder, creationTime));
											// loadedBooks counts cloud books that have no card or
											// whose card is not offline. Cards found on the device
											// are counted in expectedBooks instead.
											loadedBooks++;
										}
										else
										{
											card3.IsFoundOnCloud = true;
											if (!card3.IsAvailableOffLine)
											{
												loadedBooks++;
											}
											card3.UpdateLibraryMapping(folder);
											if (addSyncRequests)
											{
												card3.AddSyncRequests(library, folder, creationTime, requestedTasks);
											}
										}
										foundBooks++;
									}
								}
								List<ABookCard> notFoundCards = null;
								List<string> notUnauthorizedKeys = null;
								foreach (ABookCard card4 in library.CardTree.CardDeck.Cards)
								{
									if (!card4.IsFoundOnCloud)
									{
										if (card4.IsAvailableOffLine)
										{
											// An offline card missing from the cloud that is not
											// flagged UnauthorizedBook sets unauthorizedMapped. If
											// it was uploaded before, its key is kept for a
											// deletion notification. Otherwise it becomes an
											// upload candidate below.
											if (!card4.UnauthorizedBook)
											{
												unauthorizedMapped = true;
												if (card4.WasUploadedToCloud)
												{
													if (notUnauthorizedKeys == null)
													{
														notUnauthorizedKeys = new List<string>();
													}
													notUnauthorizedKeys.Add(card4.Key);
												}
											}
										}
										else
										{
											if (notFoundCards == null)
											{
												notFoundCards = new List<ABookCard>();
											}
											notFoundCards.Add(card4);
										}
										card4.ClearLibraryMapping();
									}
									else if (!card4.WasUploadedToCloud)
									{
										card4.WasUploadedToCloud = true;
										library.CardTree.ValidateCardOnDevice(card4);
										addedRequests = true;
									}
								}
								// Non-offline cards with no cloud folder are removed, and the deck
								// save is queued so the removal persists.
								if (notFoundCards != null && !IsCancelled)
								{
									library.CardTree.CardDeck.RemoveCards(notFoundCards);
									requestedTasks.Add(RequestSaveCardDeck.AddRequest(library));
									addedRequests = true;
								}
								// Uploads and deletion notifications happen only on a full sync.
								if (unauthorizedMapped && !IsCancelled && addSyncRequests)
								{
									CardDeck cards2 = library.CardTree.CardDeck;
									lock (cards2)
									{
										foreach (ABookCard card5 in library.CardTree.CardDeck.Cards)
										{
											if (!card5.IsFoundOnCloud && card5.IsAvailableOffLine && !card5.WasUploadedToCloud && !card5.UnauthorizedBook)
											{
												requestedTasks.Add(RequestUploadToLibrary.AddRequest(library, card5.Key));
											}
										}
									}
									if (notUnauthorizedKeys?.Count > 0 && !IsCancelled)
									{
										library.CardTree.FireLibraryDeletionNotification(notUnauthorizedKeys.ToArray());
									}
								}
								if (addedRequests)
								{
									library.CardTree.ReorderAllCards(true);
								}
							}
							library.CloudFolders = null;
							if (!currentLibraryFolder.IsNull)
							{
								AnalyticsTracker.CountSynchronizeWithLibrary();
								AnalyticsTracker.AmountBooksInLibrary(foundBooks);
								// The guard avoids dividing by zero. For example, 8 expected and 2
								// loaded books give 8 * 100 / 10 = 80.
								if (expectedBooks + loadedBooks > 0)
								{
									AnalyticsTracker.AmountBooksRatio(expectedBooks * 100 / (expectedBooks + loadedBooks));
								}
							}
						}
					}
					succeeded = true;
				}
				catch (RequestCancellationException)
				{
				}
				catch (Exception)
				{
					AnalyticsTracker.CountError(71);
				}
			}
			// The request is completed in its list before the spawned tasks are awaited.
			CompleteRequest(library.SynchronizeLibraryRequests);
			if (!IsCancelled)
			{
				// Overall success is the combined result of every queued follow-up task. On
				// failure, the last error code is reported once and then cleared.
				succeeded = await ALibrary.WaitAllTasksAsync(requestedTasks);
				if (!IsCancelled && !succeeded)
				{
					library.CardTree.FireLibrarySyncErrorNotification(library.lastErrorCode);
					library.lastErrorCode = "";
				}
			}
			else
			{
				// When cancelled, pending sync requests are cancelled without awaiting.
				library.CancelSyncRequestsAsync(null).Forget();
			}
			// A cancelled request reports true, so only uncancelled failures return false.
			return IsCancelled || succeeded;
		}
	}
}
