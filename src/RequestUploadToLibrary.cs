/*
 * Uploads one book, identified by its folder key, from the device's library folder into the
 * library storage. It runs only when not cancelled, the network is connected and the card exists
 * and is not flagged unauthorized. After mapping and MD5-key checks it copies the book's files
 * into a "<key>.tmp" folder concurrently, sums the copied bytes and finalizes the folder under the
 * real key. On failure it flags the card, clears its library mapping and deletes the temporary
 * folder; on success it refreshes the storage quota.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Windows.Storage;

namespace Scriptorium
{
    internal sealed class RequestUploadToLibrary : ALibraryRequest
    {
        private RequestUploadToLibrary(ALibrary Library, string key) : base(Library, key) { }

        protected override ALibraryRequest Clone()
        {
            return new RequestUploadToLibrary(library, Key);
        }

        [SuppressMessage("AsyncUsage.CSharp.InvokingPatterns.DoNotInvokeSynchronousTaskMethodsAsynchronouslyAnalyzer", "AsyncFixer05:Do not invoke Task.Wait or Task.Result synchronously", Justification = "<Pending>")]
        internal static Task<Task<bool>> AddRequest(ALibrary Library, string key)
        {
            // Requests are keyed by book, so a second call for a key already queued returns that
            // request's starter task instead of adding another.
            lock (Library.UploadToLibraryRequests)
            {
                RequestUploadToLibrary request = (RequestUploadToLibrary)ALibrary.GetExistingRequest(Library.UploadToLibraryRequests, key);
                if (request == null)
                {
                    request = new RequestUploadToLibrary(Library, key);
                    Library.UploadToLibraryRequests.Add(request);
                    request.StartNextDelayedRequest(Library.UploadToLibraryRequests);
                }
                return request.ExecutionStarterTask;
            }
        }

        internal override bool DuplicationsExpected => false;

        /// <summary>
        /// The parallel execution limit is taken from ALibrary.MaxConcurrentUploads.
        /// </summary>
        internal override int MaxConcurrentExecutions => ALibrary.MaxConcurrentUploads;

        protected override string TypeName => "Upload Book";

        protected override async Task<bool> Execute()
        {
            if ((!IsCancelled) && NetworkConnectionStatus.IsConnected)
            {
                string bookKey = Key;
                var card = (ABookCard)library.CardTree.CardDeck.Get(bookKey);
                if ((card != null) && (!card.UnauthorizedBook))
                {
                    // Cleared before the attempt so the flag reflects only this run's outcome.
                    card.SyncError_UploadBook = false;
                    SFolder syncFolder = default;
                    try
                    {
                        // A true result is counted as error 129 and the copy is skipped, yet the
                        // request still ends as succeeded.
                        if (await card.EnsureCardToLibraryMappingAsync())
                        {
                            AnalyticsTracker.CountError(129);
                        }
                        else
                        {
                            var folder = await library.LibraryFolder.GetFolderAsync(bookKey);
                            CheckInterruptingCancellation();
                            var folderOnDevice = await BookManifest2.LoadFromDeviceAsync(folder);
                            CheckInterruptingCancellation();

                            if (folderOnDevice == null)
                            {
                                // The rename is started without being awaited; the request then
                                // ends as succeeded with nothing copied.
                                folder.RenameAsync($"{folder.Name}.err", NameCollisionOption.GenerateUniqueName).Forget();
                                AnalyticsTracker.CountError(68);
                            }
                            else
                            {
                                if (!await library.EnsureMD5BookKeyAsync(card, folder, folderOnDevice))
                                {
                                    AnalyticsTracker.CountError(141);
                                }
                                else
                                {
                                    ulong totalSize = 0;
                                    // The key comes from the folder's name after the MD5 step, not
                                    // from Key.
                                    string bookKeyToUse = folder.Name;
                                    // Files go to a ".tmp" folder first and are moved into place
                                    // only by CompleteBookFolderCreationInLibraryAsync.
                                    string syncFolderName = $"{bookKeyToUse}.tmp";
                                    syncFolder = await card.CreateFolderAsync(library.LibraryRootFolder, syncFolderName, CreationCollisionOption.ReplaceExisting);
                                    CheckInterruptingCancellation();
                                    // Capacity 6 matches the largest MD5-key case: four named
                                    // files, the ".mp3" batch and an optional cover.
                                    var fileTasks = new List<Task<ulong>>(6);

                                    // MD5-keyed books copy a fixed set of files; other keys copy
                                    // every item of the folder in a single task.
                                    if (BookFileHelper.IsMd5Key(bookKeyToUse))
                                    {
                                        fileTasks.Add(card.CopyFileToLibraryAsync(syncFolder, folderOnDevice.SourceFileName, folder));
                                        fileTasks.Add(card.CopyFileToLibraryAsync(syncFolder, "BookManifest.json", folder));
                                        fileTasks.Add(card.CopyFileToLibraryAsync(syncFolder, "Marks.json", folder));
                                        fileTasks.Add(card.CopyFileToLibraryAsync(syncFolder, "BookMetadata.json", folder));
                                        fileTasks.Add(card.CopyFolderFilesFromDeviceAsync(folder, syncFolder, ".mp3"));
                                        string coverFileName = null;
                                        // The card's own cover wins when its timestamp is nonzero;
                                        // otherwise a non-empty external cover URL gives the file
                                        // name; otherwise no cover is copied.
                                        if (card.CoverPageImageTimestamp != 0)
                                        {
                                            coverFileName = card.CoverPageImage;
                                        }
                                        else if ((folderOnDevice.ExternalCoverUrl != null) && (folderOnDevice.ExternalCoverUrl != ""))
                                        {
                                            coverFileName = BookFileHelper.BuildExternalCoverImageName(folderOnDevice.ExternalCoverUrl);
                                        }
                                        if (coverFileName != null)
                                        {
                                            fileTasks.Add(card.CopyFileToLibraryAsync(syncFolder, coverFileName, folder));
                                        }
                                    }
                                    else
                                    {
                                        fileTasks.Add(card.CopyFolderItemsFromDeviceAsync(folder, syncFolder));
                                    }

                                    // All copies run at once; if any of them throws, WhenAll
                                    // rethrows and the general catch handles the failure.
                                    ulong[] results = await Task.WhenAll(fileTasks);
                                    for (int i=0; i< results.Length; i++)
                                    {
                                        // Example: copies returning 5000, 300, 120, 80 and 0 bytes
                                        // add 5500 to LibraryStorageUploadedSize.
                                        totalSize += results[i];
                                    }

                                    await card.CompleteBookFolderCreationInLibraryAsync(library.CardTree, syncFolder, bookKeyToUse);
                                    library.LibraryStorageUploadedSize += (long)totalSize;
                                }
                            }
                        }

                        AnalyticsTracker.CountRequestUploadToLibrary();
                        succeeded = true;
                    }
                    catch (RequestCancellationException) { }
                    catch (LibraryException ex)
                    {
                        // An "UnauthorizedBookUpload" code also flags the card as unauthorized, so
                        // later runs skip it at the card check.
                        if (ex.ErrorCode == "UnauthorizedBookUpload")
                        {
                            AnalyticsTracker.CountError(157);
                            card.UnauthorizedBook = true;
                            library.CardTree.NotifyCardChange(card, true, true);
                        }
                        card.SyncError_UploadBook = true;
                        library.CheckLibraryException(ex);
                    }
                    catch (Exception ex)
                    {
                        AnalyticsTracker.CountError(53);
                        card.SyncError_UploadBook = true;
                        library.CheckLibraryException(ex);
                    }
                    // The default SFolder is null until creation, so a failure before the
                    // temporary folder exists deletes nothing.
                    if (!succeeded)
                    {
                        card.ClearLibraryMapping();
                        if (!syncFolder.IsNull)
                        {
                            syncFolder.DeleteFolderAsync().Forget();
                        }
                    }
                    else
                    {
                        // The quota refresh is started without being awaited.
                        library.UpdateStorageQuota().Forget();
                    }
                }
            }

            return CompleteRequest(library.UploadToLibraryRequests);
        }
    }
}
