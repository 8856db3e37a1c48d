/*
 * Queues deletion of books by key and, on execution, removes each book from the library and the
 * device. AddRequests first cancels pending book requests for the keys, then queues at most one
 * request per key in the shared DeleteBookRequests list and waits for all of their starter tasks.
 * Execute runs in two stages: it deletes the book folder mapped on the card when a network
 * connection is present, then deletes the local folder named by the key and removes the card from
 * the card tree. Every path ends in CompleteRequest on the same list.
 */
using System;
using System.Threading.Tasks;
using Windows.Storage;

namespace Scriptorium
{
    /// <summary>
    ///     Deletes the object representing the card, and the book file, from the library
    ///     and the scriptorium.
    /// </summary>
    internal sealed class RequestDeleteBook : ALibraryRequest
    {
        private RequestDeleteBook(ALibrary library, string key) : base(library, key) { }

        protected override ALibraryRequest Clone()
        {
            return new RequestDeleteBook(library, Key);
        }

        /// <summary>
        /// Inside the lock on the shared list, a request already queued for the key is reused, so
        /// deleting the same key twice awaits one starter task instead of creating a second
        /// request; only a new request is added and triggers StartNextDelayedRequest.
        /// </summary>
        private static Task<Task<bool>> AddRequest(ALibrary library, string key)
        {
            lock (library.DeleteBookRequests)
            {
                ALibraryRequest found = ALibrary.GetExistingRequest(library.DeleteBookRequests, key);
                if (found == null)
                {
                    found = new RequestDeleteBook(library, key);
                    library.DeleteBookRequests.Add(found);
                    found.StartNextDelayedRequest(library.DeleteBookRequests);
                }
                return found.ExecutionStarterTask;
            }
        }

        internal static Task<bool> AddRequests(ALibrary Library, string[] bookKeys)
        {
            // Pending requests for these keys are cancelled before any delete is queued, so the
            // deletes are not started alongside other work on the same books.
            Library.CancelAllPendingBookRequestsBeforeDeletion(bookKeys, null);
            Task<Task<bool>>[] starterTasks = new Task<Task<bool>>[bookKeys.Length];
            for (int index = 0; index < bookKeys.Length; index += 1)
                starterTasks[index] = AddRequest(Library, bookKeys[index]);
            return ALibrary.WaitAllTasksAsync(starterTasks);
        }

        internal override bool DuplicationsExpected
        {
            get
            {
                return false;
            }
        }

        protected override string TypeName
        {
            get
            {
                return "Delete";
            }
        }

        protected override async Task<bool> Execute()
        {
            ABookCard card = (ABookCard)library.CardTree.CardDeck.Get(Key);
            // Without a connection this stage is skipped, but the local folder and the card are
            // still removed below.
            if (!IsCancelled && NetworkConnectionStatus.IsConnected)
            {
                // Delete the library data folder.
                try
                {
                    if ((card != null) && !card.libraryBookFolder.IsNull)
                    {
                        SFolder folder = card.libraryBookFolder;
                        // The mapping is cleared before the folder delete is awaited, so the card
                        // no longer refers to that folder even if the delete then throws.
                        card.ClearLibraryMapping();
                        await folder.DeleteFolderAsync();
                    }
                }
                catch (RequestCancellationException) { }
                catch (Exception exception)
                {
                    AnalyticsTracker.CountError(56);
                    library.CheckLibraryException(exception);
                }
            }
            // Any cancellation after here causes an incomplete delete, and is ignored
            if (!IsCancelled)
            {
                try
                {
                    StorageFolder storageLibraryBookFolder = (StorageFolder)await library.LibraryFolder.TryGetItemAsync(Key);
                    // A cancellation caught here skips both the local folder delete and the card
                    // removal and leaves succeeded unset.
                    CheckInterruptingCancellation();
                    if (storageLibraryBookFolder != null)
                    {
                        await storageLibraryBookFolder.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    }
                    if (card != null)
                    {
                        library.CardTree.RemoveCard(card);
                    }
                    succeeded = true;
                }
                catch (RequestCancellationException) { }
                catch (Exception)
                {
                    AnalyticsTracker.CountError(57);
                }
            }
            AnalyticsTracker.CountRequestDeleteBook();
            // CompleteRequest is reached on every path, including cancelled and failed ones, and
            // its result is the return value.
            return CompleteRequest(library.DeleteBookRequests);
        }
    }
}
