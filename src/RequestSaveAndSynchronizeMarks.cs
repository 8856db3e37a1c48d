using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

namespace Scriptorium {
  /// <summary>
  /// Handles pending requests to Save the Marks in Library and optionally Synchronize Marks
  /// (if there are multiple requests only one is used).
  /// There is no need to ensure that ABook.Marks is ready because the Marks have been updated
  /// and the ABook is ready.
  /// If we are not doing a sync (typically after editing Marks) then the marks of the book card
  /// are saved. Doing a Sync during editing would be dumb
  /// because all it can do is restore ML marks that we have just removed.
  /// Note that the request may come here due a sync request or an edit request but may start executing
  /// (if there are multiple requests) according so what they have in common, not what distinguishes
  /// them.
  /// It is not necessary to change the status of the cards to UploadedWaitingForDevice since the cards
  /// are being updated by these requests
  /// (if the file is missing and needs to be uploaded, the card is on the device).
  /// </summary>
  internal sealed class RequestSaveAndSynchronizeMarks : ALibraryRequest {

    /// <summary>
    /// Stays false only when the request came straight from a sync call; Clone always sets it true,
    /// so a follow-up request always writes the device marks file.
    /// </summary>
    private bool calledFromMarksEditing; // This means we are saving, not synching (But, confusingly, a sync will make this be true)
    private bool doNotSync;

    private RequestSaveAndSynchronizeMarks(ALibrary library, string key, bool calledFromMarksEditing, bool doNotSync) : base(library, key) {
      this.calledFromMarksEditing = calledFromMarksEditing;
      this.doNotSync = doNotSync;
    }

    /// <summary>
    /// The clone is the request queued after this one; it always saves the device marks, since it
    /// cannot know whether the pending callers were edits or syncs, and it keeps the current
    /// doNotSync.
    /// </summary>
    protected override ALibraryRequest Clone() {
      return new RequestSaveAndSynchronizeMarks(this.library, this.Key, calledFromMarksEditing: true, doNotSync: this.doNotSync);
    }

    /// <summary>
    /// Exceptions that occur during the execution of the request are handled internally.
    /// The result of the task running the request is true if the request succeeded.
    /// </summary>
    /// <returns></returns>
    internal static Task<Task<bool>> AddRequest(ALibrary library, string key, bool calledFromMarksEditing, bool doNotSync) {
      // The lock covers both the lookup and the add, so two callers with the same key cannot each
      // queue a request; the second one gets the task of the first.
      lock (library.SaveAndSynchronizeMarksRequests) {
        ALibraryRequest existingRequest = ALibrary.GetExistingRequest(library.SaveAndSynchronizeMarksRequests, key);
        if (existingRequest == null) {
          existingRequest = new RequestSaveAndSynchronizeMarks(library, key, calledFromMarksEditing, doNotSync);
          library.SaveAndSynchronizeMarksRequests.Add(existingRequest);
          existingRequest.StartNextDelayedRequest(library.SaveAndSynchronizeMarksRequests);
        }
        // Every caller for this key shares this task, so all of them see the same success flag.
        return existingRequest.ExecutionStarterTask;
      }
    }

    protected override string TypeName { get { return "Sync Marks"; } }

    /// <summary>
    /// This can be called after the request is queued; Execute reads doNotSync only once it reaches
    /// the sync test, so a late call still skips the sync.
    /// </summary>
    internal void CancelSyncOnly() {
      doNotSync = true;
    }

    // For the request as basically an enqueued method call.
    // The return value indicates whether the request succeeded. If it throws, that indicates
    // that the request failed.

    protected override async Task<bool> Execute() {
      if (!IsCancelled) {
        ABookCard bookCard = (ABookCard)library.CardTree.CardDeck.Get(Key);
        if (bookCard != null) {
          // The error flag is cleared at the start and set again only by the catch, so it reflects
          // just the latest run.
          bookCard.SyncError_SyncMarks = false;

          try {
            // TryGetItemAsync returns null when the folder is missing; the cast and the later
            // calls on bookFolder then throw, which the general catch reports as a sync error.
            StorageFolder bookFolder = (StorageFolder)await library.LibraryFolder.TryGetItemAsync(Key);
            CheckInterruptingCancellation();
            CheckInterruptingCancellation();
            List<MarkCard> marksToSaveAndOrSync = null;
            // When the card has no marks loaded, the file is read into a separate list so the card
            // is never populated as a side effect of syncing.
            if (bookCard.IsMarkCollectionReady) {
              marksToSaveAndOrSync = bookCard.Marks;
              if (calledFromMarksEditing) {
                // This sequence of operations is essentially the same as in WriteTextFileToLibraryAsync.
                StringWriter writer = new StringWriter();
                MarkCollection.WriteMarkList(new JsonWriter(writer), marksToSaveAndOrSync);
                string convertedMarks = writer.ToString();
                convertedMarks.Length.ToString();
                await BookFileHelper.CreateFileByPathAsync(bookFolder, "Marks.json", convertedMarks);
              }
            } else {
              // Load the list of marks to a list, but don't save it in the book card.
              StorageFile marksFile = (StorageFile)await bookFolder.TryGetItemAsync("Marks.json");
              marksToSaveAndOrSync = await MarkCollection.LoadAsync(bookFolder, marksFile);
            }
            // Do the synchronization only if the book was uploaded to the cloud.
            // Don't bother to synchronize if the library cannot be synchronized automatically.
            if (!IsCancelled && !doNotSync && bookCard.WasUploadedToCloud && library.CanSynchronizeAutomatically) {
              // The ML list will sometimes be ready but wrong. If it is wrong this will fix it and
              // return true so we don't need to check it again.
              if (await bookCard.EnsureCardToLibraryMappingAsync()) {
                List<MarkCard> marksFromML = null;
                // If there is no marks file in the library, we can and must continue.
                // In this case marksFromML will be null.
                if (!bookCard.libraryMarks.IsNull) {
                  string marks_ML = await bookCard.ReadTextFromLibraryAsync(bookCard.libraryMarks);
                  CheckInterruptingCancellation();
                  marksFromML = MarkCollection.ReadMarkList(new JsonParser(new StringReader(marks_ML)));
                }
                // Reconcile two mark lists into one, maybe resolving to the device, maybe resolving to ML, and maybe changing both.
                // There are 9 possible combinations of marksToSaveAndOrSync and marksFromML:
                // 0, 1+ and null and 0, 1+ and null.
                // They have different implications for syncing.
                bool writeDirectoryInLibrary = false;
                bool writeMarksInLibrary = false;
                // Null and empty count the same on both sides, so the nine combinations collapse
                // to four cases: both empty, device empty, library empty, both populated.
                if ((marksToSaveAndOrSync == null || marksToSaveAndOrSync.Count == 0) &&
                    (marksFromML == null || marksFromML.Count == 0)) {
                  // Case p1 in the proposed code
                  // Do nothing
                } else {
                  if (marksToSaveAndOrSync == null || marksToSaveAndOrSync.Count == 0) {
                    // Case p2 in the proposed code
                    marksToSaveAndOrSync = marksFromML;  // Update the card
                    writeDirectoryInLibrary = true;
                    // The library side wins here, so its voice recordings are copied down along
                    // with its mark list.
                    await bookCard.CopyFolderFilesFromLibraryAsync(bookCard.libraryBookFolder, bookFolder, ".mp3");
                  } else {
                    if (marksFromML == null || marksFromML.Count == 0) {
                      // Case m in the proposed code
                      writeMarksInLibrary = true;
                      await bookCard.CopyFolderFilesFromDeviceAsync(bookFolder, bookCard.libraryBookFolder, ".mp3");
                    } else {
                      // Both lists have marks: merge them using the sections of the book on the device.
                      BookManifest2 device = await BookManifest2.LoadFromDeviceAsync(bookFolder);
                      CheckInterruptingCancellation();
                      // The merge sets both write flags and may change marksToSaveAndOrSync in
                      // place; the written files below use that merged list.
                      MarkCollection.MergeMarks(marksFromML, marksToSaveAndOrSync, device.Sections, out writeMarksInLibrary, out writeDirectoryInLibrary, out List<MarkCollection.VoiceRecordAction> backCopyList);
                      await MarkCollection.SynchronizeVoiceRecords(backCopyList, library, bookFolder, bookCard);
                    }
                  }
                  string convertedMarks = null;
                  if (writeDirectoryInLibrary || writeMarksInLibrary) {
                    StringWriter writer = new StringWriter();
                    MarkCollection.WriteMarkList(new JsonWriter(writer), marksToSaveAndOrSync);
                    convertedMarks = writer.ToString();
                    if (writeDirectoryInLibrary) {
                      // writeDirectoryInLibrary means the device copy changed, so Marks.json is
                      // written into the device book folder.
                      await BookFileHelper.CreateFileByPathAsync(bookFolder, "Marks.json", convertedMarks);
                      AnalyticsTracker.CountRequestSynchronizeMarksToDevice();
                      convertedMarks.Length.ToString();
                    }
                    if (writeMarksInLibrary) {
                      await bookCard.WriteTextFileToLibraryAsync("Marks.json", convertedMarks, library);
                      // The device marks file now matches the library copy, so the card is marked
                      // as valid on the device.
                      library.CardTree.ValidateCardOnDevice(bookCard);
                      AnalyticsTracker.CountRequestSynchronizeMarksToLibrary();
                    }
                    // The card takes the result only if its marks were already loaded, which keeps
                    // an unloaded card unloaded.
                    if (bookCard.IsMarkCollectionReady) {
                      bookCard.Marks = marksToSaveAndOrSync; // Update the card
                    }
                    convertedMarks = null;
                  }
                }
                marksFromML = null;
              }
            }
            // marksToSaveAndOrSync is a list that may have been shared
            // with the bookCard. Once we leave this block, it can change at any time.
            // marksToSaveAndOrSync.Clear() would lead to trouble.
            marksToSaveAndOrSync = null;
            succeeded = true;
            bookFolder = null;
          } catch (RequestCancellationException) {  /* normal if fast sections */
          } catch (Exception ex) {
            AnalyticsTracker.CountError(58);
            bookCard.SyncError_SyncMarks = true;
            library.CheckLibraryException(ex);
          }
          bookCard = null;
        }
      }
      return CompleteRequest(library.SaveAndSynchronizeMarksRequests);
    }

  }
}
