/*
 * Frees device space by deleting a book's local folder while its card stays in the deck, marked as
 * no longer available offline. AddRequests checks the whole batch with IsSafeToRemoveFromDevice
 * first. If a book has not been uploaded, or has pending sync requests that are not to be
 * cancelled, no request is queued. Otherwise one keyed request per removable book is queued and
 * all of them are awaited together. Execute checks the card's state again before deleting
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage;

namespace Scriptorium
{
	/// <summary>
	/// Book card will be unloaded from the device.
	/// Used when remote library exists and need for free device space.
	/// Instead the books content will stay safely in the library.
	/// </summary>
	internal sealed class RequestRemoveFromDevice : ALibraryRequest
	{
		private RequestRemoveFromDevice(ALibrary Library, string key)
			: base(Library, key)
		{
		}

		protected override ALibraryRequest Clone()
		{
			return new RequestRemoveFromDevice(library, Key);
		}

		/// <summary>
		/// This is reachable only through AddRequests, so each request has passed the batch check.
		/// A pending request for the same key is reused.
		/// </summary>
		private static Task<Task<bool>> AddRequest(ALibrary Library, string key)
		{
			lock (Library.RemoveFromDeviceRequests)
			{
				var request = ALibrary.GetExistingRequest(Library.RemoveFromDeviceRequests, key);
				if (request == null)
				{
					request = new RequestRemoveFromDevice(Library, key);

					Library.RemoveFromDeviceRequests.Add(request);
					request.StartNextDelayedRequest(Library.RemoveFromDeviceRequests);
				}
				return request.ExecutionStarterTask;
			}
		}

		/// <summary>
		/// The check is all-or-nothing: one unsafe book fails the whole batch and nulls the list.
		/// Missing cards and cards not kept offline have nothing to remove and are skipped.
		/// </summary>
		internal static bool IsSafeToRemoveFromDevice(ALibrary Library, string[] bookKeys, bool cancelPendingSyncRequests, out List<ABookCard> removableBooks)
		{
			removableBooks = new List<ABookCard>();
			for (int i = 0; i < bookKeys.Length; i++)
			{
				var key = bookKeys[i];
				var card = (ABookCard)Library.CardTree.CardDeck.Get(key);
				if (card != null && card.IsAvailableOffLine)
				{
					removableBooks.Add(card);
					if (!card.WasUploadedToCloud)
					{
						removableBooks = null;
						return false;
					}
					// The cancel flag is passed on, and when it is set, pending sync requests do
					// not block removal.
					var pendingSyncRequests = Library.CollectPendingSyncRequests(key, cancelPendingSyncRequests, null);
					if (pendingSyncRequests.Count > 0 && !cancelPendingSyncRequests)
					{
						removableBooks = null;
						return false;
					}
				}
			}
			return true;
		}

		internal static Task<bool> AddRequests(ALibrary library, string[] bookKeys, bool cancelPendingSyncRequests)
		{
			Task<Task<bool>>[] taskArray = null;

			List<ABookCard> removableBooks;
			// Null keys or an unsafe batch leave taskArray null for the wait call below.
			if (bookKeys != null &&
				IsSafeToRemoveFromDevice(library, bookKeys, cancelPendingSyncRequests, out removableBooks))
			{
				if (removableBooks != null)
				{
					if (removableBooks.Count > 0)
					{
						taskArray = new Task<Task<bool>>[removableBooks.Count];
						for (int i = 0; i < removableBooks.Count; i++)
						{
							taskArray[i] = AddRequest(library, removableBooks[i].Key);
						}
					}
				}
			}
			return ALibrary.WaitAllTasksAsync(taskArray);
		}

		internal override bool DuplicationsExpected => false;

		protected override string TypeName => "Unload";

		protected override async Task<bool> Execute()
		{
			try
			{
				if (!IsCancelled)
				{
					var card = (ABookCard)library.CardTree.CardDeck.Get(Key);
					// The state is checked again because the card may have changed between queuing
					// and running.
					if (card != null && card.IsAvailableOffLine && card.WasUploadedToCloud)
					{
						library.CardTree.CardDeck.MruList.RemoveCard(card);

						var bookFolder = (StorageFolder)await library.LibraryFolder.TryGetItemAsync(card.Key);
						CheckInterruptingCancellation();

						// A missing folder is tolerated, and the card is still marked as not
						// available offline.
						if (bookFolder != null)
						{
							await bookFolder.DeleteAsync(StorageDeleteOption.PermanentDelete);
						}
						card.IsAvailableOffLine = false;
						library.CardTree.UpdateCardOnDevice(card, dealCard: true);
						AnalyticsTracker.CountRequestRemoveFromDevice();
						succeeded = true;
					}
				}
			}
			catch (RequestCancellationException)
			{
			}
			catch (Exception)
			{
				AnalyticsTracker.CountError(55);
			}

			// The request is completed on the removal list whether it succeeded, was cancelled or
			// failed.
			return CompleteRequest(library.RemoveFromDeviceRequests);
		}
	}
}
