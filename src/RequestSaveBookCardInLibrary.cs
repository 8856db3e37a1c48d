using System;
using System.Threading.Tasks;
using Windows.Storage;

namespace Scriptorium {
  /// <summary>
  /// Handles pending requests to create or update the BookCard.json file in the library.
  /// There is no need to ensure that the ABook is ready because the ABook is neither.
  /// </summary>
  internal sealed class RequestSaveBookCardInLibrary : ALibraryRequest {

    private RequestSaveBookCardInLibrary(ALibrary Library, string key) : base(Library, key) {
    }

    protected override ALibraryRequest Clone() {
      return new RequestSaveBookCardInLibrary(library, Key);
    }

    /// <summary>
    /// Exceptions that occur during the execution of the request are handled internally.
    /// The result of the task running the request is true if the request succeeded.
    /// </summary>
    /// <returns></returns>
    internal static Task<Task<bool>> AddRequest(ALibrary Library, string key) {
      // The lock makes lookup and add one step, so there is at most one queued save per key.
      lock (Library.SaveBookCardInLibraryRequests) {
        ALibraryRequest existingRequest = ALibrary.GetExistingRequest(Library.SaveBookCardInLibraryRequests, key);
        if (existingRequest == null) {
          existingRequest = new RequestSaveBookCardInLibrary(Library, key);
          Library.SaveBookCardInLibraryRequests.Add(existingRequest);
          existingRequest.StartNextDelayedRequest(Library.SaveBookCardInLibraryRequests);
        }
        return existingRequest.ExecutionStarterTask;
      }
    }

    protected override string TypeName { get { return "Save BookCard in Library"; } }

    // For the request as basically an enqueued method call.
    // The return value indicates whether the request succeeded. If it throws, that indicates
    // that the request failed.

    protected override async Task<bool> Execute() {
      // When the device is offline nothing is done and succeeded stays false, yet the request is
      // still completed.
      if (!IsCancelled && NetworkConnectionStatus.IsConnected) {
        ABookCard bookCard = (ABookCard)library.CardTree.CardDeck.Get(Key);
        if (bookCard != null) {
          bookCard.SyncError_SaveBookCard = false;
          // Copy the library book cover page when we save the card.
          bool needToUploadCoverPageImage = bookCard.CoverPageImageNotUploaded;
          try {
            // The flag is cleared before the upload so that a cover change during the upload sets
            // it again and is not lost; if the upload throws, the flag is set again.
            bookCard.CoverPageImageNotUploaded = false;
            ulong size = await bookCard.SaveInLibraryAsync(library);
            if (needToUploadCoverPageImage) {
              StorageFolder bookFolder = await library.LibraryFolder.GetFolderAsync(bookCard.Key);
              ulong fileSize = size;
              size = fileSize + await bookCard.CopyFileToLibraryAsync(bookCard.libraryBookFolder, bookCard.CoverPageImage, bookFolder);
              // The device copy is queued without awaiting it, so a failure there does not change
              // this request's result.
              TaskExtensions.Forget(RequestSaveBookCardOnDevice.AddRequest(library, bookCard.Key));  // Intentionally don't await
            }
            succeeded = true;
          } catch (RequestCancellationException) {  /* normal if fast sections */
            if (needToUploadCoverPageImage) bookCard.CoverPageImageNotUploaded = true;
          } catch (Exception ex) {
            if (needToUploadCoverPageImage) bookCard.CoverPageImageNotUploaded = true;
            AnalyticsTracker.CountError(52);
            bookCard.SyncError_SaveBookCard = true;
            library.CheckLibraryException(ex);
          }
          bookCard = null;
        }
      }
      return CompleteRequest(library.SaveBookCardInLibraryRequests);
    }
  }
}
