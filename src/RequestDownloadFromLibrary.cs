/*
 * Downloads books from the library to the device, queueing at most one request per key in the
 * shared DownloadFromLibraryRequests list. Execute acts only when connected and only on cards
 * uploaded to the cloud but not available offline. After ensuring the card's cloud mapping, it
 * treats an existing local folder for the key as already downloaded. Otherwise MD5 keys have their
 * source file copied to the temporary folder and unpacked into a ".tmp" folder, with metadata,
 * marks, cover and mp3 files added. Other keys are copied folder to folder into a ".tmp" folder.
 * The folder is then renamed without the suffix and the card is marked offline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

namespace Scriptorium
{
    /// <summary>
    ///     Downloads material for a book from the library.
    /// </summary>
    internal sealed class RequestDownloadFromLibrary : ALibraryRequest
    {
        private RequestDownloadFromLibrary(ALibrary Library, string key) : base(Library, key) { }

        protected override ALibraryRequest Clone()
        {
            return new RequestDownloadFromLibrary(library, Key);
        }

        /// <summary>
        /// Inside the lock on the shared list, a request already queued for the key is reused, so
        /// asking twice for one book awaits the same starter task; only a new request triggers
        /// StartNextDelayedRequest.
        /// </summary>
        private static Task<Task<bool>> AddRequest(ALibrary Library, string key)
        {
            lock (Library.DownloadFromLibraryRequests)
            {
                RequestDownloadFromLibrary found = (RequestDownloadFromLibrary)ALibrary.GetExistingRequest(Library.DownloadFromLibraryRequests, key);
                if (found == null)
                {
                    found = new RequestDownloadFromLibrary(Library, key);
                    Library.DownloadFromLibraryRequests.Add(found);
                    found.StartNextDelayedRequest(Library.DownloadFromLibraryRequests);
                }
                return found.ExecutionStarterTask;
            }
        }

        internal static Task<bool> AddRequests(ALibrary Library, string[] bookKeys)
        {
            Library.recentSyncErrorCount = 0;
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

        /// <summary>
        /// Overrides the base limit so that the number of downloads executing at once follows
        /// ALibrary.MaxConcurrentDownloads.
        /// </summary>
        internal override int MaxConcurrentExecutions
        {
            get
            {
                return ALibrary.MaxConcurrentDownloads;
            }
        }

        protected override string TypeName
        {
            get
            {
                return "Download from library";
            }
        }

        protected override async Task<bool> Execute()
        {
            if (!IsCancelled && NetworkConnectionStatus.IsConnected)
            {
                // Set up error flag for download
                ABookCard card = (ABookCard)library.CardTree.CardDeck.Get(Key);
                // Cards that are missing, not uploaded, or already offline fall straight through
                // to CompleteRequest without setting succeeded.
                if ((card != null) && card.WasUploadedToCloud && !card.IsAvailableOffLine)
                {
                    // The flag is cleared at the start of the attempt and set again only in the
                    // general exception handler, so it reflects this attempt's outcome.
                    card.SyncError_DownloadBook = false;
                    // Declared outside the try so that the cleanup after both catch blocks can
                    // delete the file whether the work succeeded, was cancelled or threw.
                    StorageFile localTempFile = null; // in Temporary Folder
                    try
                    {
                        // When the mapping can't be ensured, a library folder that has no manifest
                        // is invalidated with the ".err" suffix; nothing is downloaded and
                        // succeeded is not set.
                        if (!await library.EnsureLibraryToCloudMappingAsync(card))
                        {
                            if (!card.libraryBookFolder.IsNull && card.libraryBookManifest.IsNull)
                            {
                                await card.InvalidateBookFolderInLibraryAsync(library.CardTree, ".err");
                            }
                            AnalyticsTracker.CountError(120);
                        }
                        else
                        {
                            // If book or timestamp has matching book (but not file) in the library, then we don't have to download.
                            StorageFolder storageLibraryBookFolder = (StorageFolder)await library.LibraryFolder.TryGetItemAsync(Key);
                            CheckInterruptingCancellation();
                            // A folder already present under the key counts as a finished
                            // download: it is counted as error 115 and the card is marked offline
                            // and updated, but succeeded is not set.
                            if (storageLibraryBookFolder != null)
                            {
                                AnalyticsTracker.CountError(115);
                                if (!card.IsAvailableOffLine)
                                {
                                    card.IsAvailableOffLine = true;
                                    library.CardTree.UpdateCardOnDevice(card, true);
                                }
                            }
                            else
                            {
                                // completeSize adds up the byte counts returned by each copy step
                                // below.
                                ulong completeSize = 0; // data transferred
                                // Not present in library; download it.
                                string json = await card.ReadTextFromLibraryAsync(card.libraryBookManifest);
                                BookManifest2 manifest = new BookManifest2(new JsonParser(new StringReader(json)));
                                CheckInterruptingCancellation();
                                // Keys accepted by IsMd5Key take the unpack path; all others are
                                // copied item by item from the library folder.
                                if (BookFileHelper.IsMd5Key(Key))
                                {
                                    string localFileName = manifest.SourceFileName;
                                    // Copy book from library (exactly as downloaded) to temporary folder.
                                    ulong copiedByteCount = await card.CopyFileToDeviceAsync(card.libraryBookFolder, default(SFile), localFileName, ApplicationData.Current.TemporaryFolder);
                                    // If failed with encoded file name, build a second file name without the %20s and try it.
                                    if ((copiedByteCount == 0) && (localFileName.IndexOf("%20") >= 0))
                                    {
                                        localFileName = localFileName.Replace("%20", " ");
                                        copiedByteCount = await card.CopyFileToDeviceAsync(card.libraryBookFolder, default(SFile), localFileName, ApplicationData.Current.TemporaryFolder);
                                    }
                                    completeSize += copiedByteCount;
                                    CheckInterruptingCancellation();
                                    // GetFileAsync throws when neither copy produced the file,
                                    // which lands in the general handler and sets the download
                                    // sync error.
                                    localTempFile = await ApplicationData.Current.TemporaryFolder.GetFileAsync(localFileName);
                                    CheckInterruptingCancellation();
                                    LocalSource source = new LocalSource(null, localTempFile, BookFileHelper.GetMimetypeFromFileName(localTempFile.Name));
                                    StorageFolder temporaryLibraryBookFolder = await BookFileHelper.UnpackBook(Key, BookManifest2.ConvertTimeFromBBZ(manifest.TimeLoaded),
                                            source, manifest.ExternalCoverUrl, library.LibraryFolder,
                                            manifest.StyleSupportShouldBeDisabled, false, true);
                                    storageLibraryBookFolder = temporaryLibraryBookFolder;
                                    // The rename below cuts exactly four characters, so a folder
                                    // not ending in ".tmp" is rejected as invalid data before
                                    // anything is copied into it.
                                    if (!storageLibraryBookFolder.Name.EndsWith(".tmp"))
                                    {
                                        AnalyticsTracker.CountError(116);
                                        throw new InvalidDataException();
                                    }
                                    // Copy BookMetadata, Marks, cover from library.
                                    List<Task<ulong>> copyTaskList = new List<Task<ulong>>(3);
                                    // These copies start at once without being awaited; they run
                                    // alongside the mp3 folder copy and are awaited together only
                                    // after it finishes.
                                    copyTaskList.Add(card.CopyFileToDeviceAsync(card.libraryBookFolder, card.libraryBookMetadata, "BookMetadata.json", storageLibraryBookFolder));
                                    CheckInterruptingCancellation();
                                    copyTaskList.Add(card.CopyFileToDeviceAsync(card.libraryBookFolder, card.libraryMarks, "Marks.json", storageLibraryBookFolder));
                                    CheckInterruptingCancellation();
                                    string coverFileName = null;
                                    // A cover with a nonzero timestamp on the card wins; failing
                                    // that, a name built from the manifest's external cover URL is
                                    // used; with neither, no cover is copied.
                                    if (card.CoverPageImageTimestamp != 0)
                                    {
                                        coverFileName = card.CoverPageImage;
                                    }
                                    else if ((manifest.ExternalCoverUrl != null) && (manifest.ExternalCoverUrl != ""))
                                    {
                                        coverFileName = BookFileHelper.BuildExternalCoverImageName(manifest.ExternalCoverUrl);
                                    }
                                    if (coverFileName != null)
                                    {
                                        copyTaskList.Add(card.CopyFileToDeviceAsync(card.libraryBookFolder, default(SFile), coverFileName, storageLibraryBookFolder));
                                        CheckInterruptingCancellation();
                                    }
                                    completeSize += await card.CopyFolderFilesFromLibraryAsync(card.libraryBookFolder, storageLibraryBookFolder, ".mp3");
                                    // WhenAll returns the byte counts in list order; for example,
                                    // copies of 500, 300 and 0 bytes add 800 to completeSize.
                                    ulong[] bytesCopied = await Task.WhenAll(copyTaskList);
                                    for (int index = 0; index < bytesCopied.Length; index += 1)
                                        completeSize += bytesCopied[index];
                                    copyTaskList = null;
                                    localFileName = null;
                                }
                                else
                                {
                                    // ReplaceExisting discards a ".tmp" folder left by an earlier
                                    // attempt, so the copy starts from an empty folder.
                                    storageLibraryBookFolder = await library.LibraryFolder.CreateFolderAsync(Key + ".tmp", CreationCollisionOption.ReplaceExisting);
                                    completeSize = completeSize + await card.CopyFolderItemsFromLibraryAsync(card.libraryBookFolder, storageLibraryBookFolder);
                                }
                                // Whether it was unpacked or copied, drop the temporary suffix from the folder name.
                                await storageLibraryBookFolder.RenameAsync(storageLibraryBookFolder.Name.Substring(0, storageLibraryBookFolder.Name.Length - ".tmp".Length), NameCollisionOption.ReplaceExisting);

                                // The card changes only after the rename, so a failure or
                                // cancellation before this point leaves the card not marked
                                // offline.
                                card.IsAvailableOffLine = true;
                                card.WasUploadedToCloud = true;
                                await card.GetTimeStampAsync(true); // To match the library card
                                library.CardTree.UpdateCardOnDevice(card, true);

                                AnalyticsTracker.CountRequestDownloadFromLibrary();
                                succeeded = true;
                                manifest = null;
                            }
                            storageLibraryBookFolder = null;
                        }
                    }
                    catch (RequestCancellationException) { }
                    catch (Exception exception)
                    {
                        AnalyticsTracker.CountError(54);
                        // Any other failure marks the card with a download sync error and hands
                        // the exception to CheckLibraryException.
                        card.SyncError_DownloadBook = true;
                        library.CheckLibraryException(exception);
                    }
                    if (localTempFile != null)
                    {
                        // Always delete the temporary file.
                        try
                        {
                            await localTempFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                        }
                        catch (Exception)
                        {
                            // The local copy remains.
                            AnalyticsTracker.CountError(114);
                        }
                        localTempFile = null;
                    }
                    card = null; // In case we own it blocking a new request.
                }
            }
            // CompleteRequest is reached on every path, including skipped, cancelled and failed
            // ones, and its result is the return value.
            return CompleteRequest(library.DownloadFromLibraryRequests);
        }
    }
}
