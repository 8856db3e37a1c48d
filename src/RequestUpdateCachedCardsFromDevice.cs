/*
 * Rebuilds the in-memory card deck from the book folders found in the library folder on the
 * device. It picks a cutoff date, clears every card's found flag, then walks each folder: it
 * purges old ".tmp" and ".deleted" folders, reloads cards for new or newer folders and marks them
 * found. Cards not found are then marked offline and dropped unless they were uploaded and the
 * library is attached. If anything changed, it reorders the tree and queues saves; for an attached
 * library it may also queue an automatic synchronization.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace Scriptorium
{
    internal sealed class RequestUpdateCachedCardsFromDevice : ALibraryRequest
    {
        /// <summary>
        /// When true, the cutoff is MinValue, so every folder is reloaded from disk whatever the
        /// metadata file's time.
        /// </summary>
        private bool ignoreCardDeckChangeTime;



        private RequestUpdateCachedCardsFromDevice(ALibrary library, bool ignoreCardDeckChangeTime) : base(library, null)
        {
            this.ignoreCardDeckChangeTime = ignoreCardDeckChangeTime;
        }

        protected override ALibraryRequest Clone()
        {
            return new RequestUpdateCachedCardsFromDevice(library, ignoreCardDeckChangeTime);
        }

        /// <summary>
        /// Passes a null key, so there is one shared slot; when a queued request already exists its
        /// starter task is returned and this call's ignoreCardDeckChangeTime flag is not applied.
        /// </summary>
        internal static Task<Task<bool>> AddRequest(ALibrary library, bool ignoreCardDeckChangeTime)
        {
            lock (library.UpdateCachedCardsFromDeviceRequests)
            {
                ALibraryRequest request = ALibrary.GetExistingRequest(library.UpdateCachedCardsFromDeviceRequests, null);
                if (request == null)
                {
                    request = new RequestUpdateCachedCardsFromDevice(library, ignoreCardDeckChangeTime);
                    library.UpdateCachedCardsFromDeviceRequests.Add(request);
                    request.StartNextDelayedRequest(library.UpdateCachedCardsFromDeviceRequests);
                }
                return request.ExecutionStarterTask;
            }
        }

        protected override string TypeName => "Update Cards in memory";

        protected override async Task<bool> Execute()
        {
            if (!IsCancelled)
            {
                try
                {
                    IReadOnlyList<StorageFolder> bookRootFolders = await library.LibraryFolder.GetFoldersAsync();
                    CheckInterruptingCancellation();

                    // If the metadata file is missing the cutoff stays default, which equals
                    // MinValue, so every folder counts as newer and is reloaded.
                    DateTimeOffset syncDate = default;
                    if (ignoreCardDeckChangeTime)
                    {
                        syncDate = DateTimeOffset.MinValue;
                    }
                    else
                    {
                        StorageFile metaFile = (StorageFile)await library.LibraryFolder.TryGetItemAsync("LibraryMetadata.json");
                        CheckInterruptingCancellation();
                        if (metaFile != null)
                        {
                            BasicProperties writeProperties = await metaFile.GetBasicPropertiesAsync();
                            CheckInterruptingCancellation();
                            syncDate = writeProperties.DateModified;
                        }
                    }

                    CardDeck cardDeck = library.CardTree.CardDeck;
                    // Every flag is cleared first so that after the folder scan a false flag means
                    // the card's folder was not seen.
                    lock (cardDeck)
                    {
                        foreach (ABookCard card in library.CardTree.CardDeck.Cards)
                        {
                            card.IsFoundOnDevice = false;
                        }
                    }

                    bool changeCount = false;
                    foreach (StorageFolder folder in bookRootFolders)
                    {
                        string folderName = folder.Name;
                        ABookCard card = null;
                        try
                        {
                            BasicProperties folderProperties = await folder.GetBasicPropertiesAsync();
                            CheckInterruptingCancellation();
                            // Example: with FolderTmpDelayDays at 2, a "book.tmp" folder last
                            // modified three days ago is permanently deleted, while one modified
                            // yesterday is kept.
                            if ((folderName.EndsWith(".tmp") && (folderProperties.DateModified < (DateTime.Now - new TimeSpan(ALibrary.FolderTmpDelayDays, 0, 0, 0)))) || (folderName.EndsWith(".deleted") && (folderProperties.DateModified < (DateTime.Now - new TimeSpan(ALibrary.FolderDeletedDelayDays, 0, 0, 0)))))
                            {
                                await folder.DeleteAsync(StorageDeleteOption.PermanentDelete);
                            }
                            if (!BookFileHelper.IsUnusableFolder(folderName))
                            {
                                card = (ABookCard)(library.CardTree.CardDeck.Get(folderName));
                                // A card is rebuilt only when the deck has none for this folder or
                                // the folder changed after the cutoff; otherwise the cached card
                                // is reused as is.
                                if ((card == null) || (folderProperties.DateModified > syncDate))
                                {
                                    card = await library.EnsureCardFromDeviceAsync(folder);
                                    if (card == null)
                                    {
                                        // A folder that yields no card is renamed with a unique
                                        // ".err" suffix, and the count is still flagged as
                                        // changed.
                                        await folder.RenameAsync($"{folder.Name}.err", NameCollisionOption.GenerateUniqueName);
                                    }
                                    changeCount = true;
                                    CheckInterruptingCancellation();
                                }
                                if (card != null)
                                {
                                    card.IsFoundOnDevice = true;
                                }
                            }
                        }
                        catch (RequestCancellationException) { throw; }
                        catch (Exception) { AnalyticsTracker.CountError(70); }
                    }

                    // Created lazily, so a null list at the end means no card has to be removed.
                    List<ABookCard> cardsToDelete = null;
                    foreach (ABookCard card in library.CardTree.CardDeck.Cards)
                    {
                        // Syncs the offline flag with the scan result and pushes each change into
                        // the tree without saving yet.
                        if (card.IsAvailableOffLine != card.IsFoundOnDevice)
                        {
                            card.IsAvailableOffLine = card.IsFoundOnDevice;
                            library.CardTree.UpdateCardOnDevice(card, false);
                            changeCount = true;
                        }
                        if (!card.IsAvailableOffLine)
                        {
                            // A card missing from the device is kept only when it was uploaded to
                            // the cloud and the library is attached.
                            if (!card.WasUploadedToCloud || !library.IsAttached)
                            {
                                if (cardsToDelete == null)
                                {
                                    cardsToDelete = new List<ABookCard>();
                                }
                                cardsToDelete.Add(card);
                            }
                        }
                    }

                    if (cardsToDelete != null)
                    {
                        library.CardTree.CardDeck.RemoveCards(cardsToDelete);
                        changeCount = true;
                    }

                    library.CardTree.CardDeck.MruList.RemoveBooksNotAvailableOffline();

                    if (changeCount)
                    {
                        // Last cancellation point before the tree is reordered and the deck and
                        // tree saves are queued without being awaited.
                        CheckInterruptingCancellation();
                        library.CardTree.ReorderAllCards(true);
                        RequestSaveCardDeck.AddRequest(library).Forget();
                        RequestSaveCardTree.AddRequest(library).Forget();
                    }

                    if (library.IsAttached)
                    {
                        if (NetworkConnectionStatus.UpdateStatusWithDescription() && library.IsAutomaticSynchronizationEnabled)
                        {
                            // A failed silent sign-in turns automatic synchronization off and
                            // tells the user; a failed connectivity check just skips the sync.
                            if (await library.AuthenticateAccessToLibrarySilentAsync())
                            {
                                if (await library.EnsureLibraryConnectivitySilentlyAsync(false))
                                {
                                    RequestSynchronizeLibrary.AddRequest(library, true).Forget();
                                }
                            }
                            else
                            {
                                library.IsAutomaticSynchronizationEnabled = false;
                                HtmlBridge.ShowOkMessage("lib_msg_syncAutoDisabled");
                            }
                        }
                    }

                    succeeded = true;
                }
                catch (RequestCancellationException) { }
                catch (Exception) { AnalyticsTracker.CountError(103); }
            }

            // Runs on every path, including cancellation and caught errors, so the request always
            // leaves its queue.
            return CompleteRequest(library.UpdateCachedCardsFromDeviceRequests);
        }
    }
}
