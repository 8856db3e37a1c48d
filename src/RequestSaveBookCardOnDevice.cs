using System;
using System.Threading.Tasks;

namespace Scriptorium {
  /// <summary>
  /// Handles pending requests to Save the BookCard.json file on the device
  /// (if there are multiple requests only one is used).
  /// There is no need to ensure that the ABook is ready because the ABook is neither.
  /// </summary>
  internal sealed class RequestSaveBookCardOnDevice : ALibraryRequest {

    private RequestSaveBookCardOnDevice(ALibrary Library, string key) : base(Library, key) {
    }

    protected override ALibraryRequest Clone() {
      return new RequestSaveBookCardOnDevice(library, Key);
    }

    /// <summary>
    /// Exceptions that occur during the execution of the request are handled internally.
    /// The result of the task running the request is true if the request succeeded.
    /// </summary>
    /// <returns></returns>
    internal static Task<Task<bool>> AddRequest(ALibrary Library, string key) {
      // The lock merges duplicate requests for one key into a single queued save.
      lock (Library.SaveBookCardOnDeviceRequests) {
        ALibraryRequest existingRequest = ALibrary.GetExistingRequest(Library.SaveBookCardOnDeviceRequests, key);
        if (existingRequest == null) {
          existingRequest = new RequestSaveBookCardOnDevice(Library, key);
          Library.SaveBookCardOnDeviceRequests.Add(existingRequest);
          existingRequest.StartNextDelayedRequest(Library.SaveBookCardOnDeviceRequests);
        }
        return existingRequest.ExecutionStarterTask;
      }
    }

    protected override string TypeName { get { return "Book on Device"; } }

    // For the request as basically an enqueued method call.
    // The return value indicates whether the request succeeded. If it throws, that indicates
    // that the request failed.

    protected override async Task<bool> Execute() {
      if (!IsCancelled) {
        try {
          ABookCard bookCard = (ABookCard)library.CardTree.CardDeck.Get(Key);
          // Only cards kept offline are written; for other cards nothing is saved and the request
          // reports failure.
          if (bookCard != null && bookCard.IsAvailableOffLine) {
            await bookCard.SaveOnDeviceAsync(library.LibraryFolder);
            // We save on the device so we don't have to download it over the internet every time.
            succeeded = true;
          }
        } catch (RequestCancellationException) {  /* normal if fast sections */
        } catch (Exception ) {
          // Unlike the library requests, no sync error flag is set on the card, so a failed device
          // save is only counted.
          AnalyticsTracker.CountError(51);
        }
      }
      return CompleteRequest(library.SaveBookCardOnDeviceRequests);
    }
  }
}
