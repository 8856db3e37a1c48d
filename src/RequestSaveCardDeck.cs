using System;
using System.Threading.Tasks;

namespace Scriptorium {
  /// <summary>
  /// Handles pending requests to Save the LibraryMetadata.json file in the library.
  /// There is no need to ensure that the ABook is ready because the ABook is neither.
  /// </summary>
  internal sealed class RequestSaveCardDeck : ALibraryRequest {

    /// <summary>
    /// The key is always null, so there is never more than one deck save queued for a library.
    /// </summary>
    private RequestSaveCardDeck(ALibrary Library) : base(Library, null) {
    }

    protected override ALibraryRequest Clone() {
      return new RequestSaveCardDeck(library);
    }

    /// <summary>
    /// Exceptions that occur during the execution of the request are handled internally.
    /// The result of the task running the request is true if the request succeeded.
    /// </summary>
    /// <returns></returns>
    internal static Task<Task<bool>> AddRequest(ALibrary library) {
      lock (library.SaveCardDeckRequests) {
        // Null is the only key this queue holds, so this lookup finds any deck save that is
        // already pending.
        ALibraryRequest existingRequest = ALibrary.GetExistingRequest(library.SaveCardDeckRequests, null);
        if (existingRequest == null) {
          existingRequest = new RequestSaveCardDeck(library);
          library.SaveCardDeckRequests.Add(existingRequest);
          existingRequest.StartNextDelayedRequest(library.SaveCardDeckRequests);
        }
        return existingRequest.ExecutionStarterTask;
      }
    }

    protected override string TypeName { get { return "Deck"; } }

    /// <summary>
    /// 15000 ms delay, so changes made within about 15 seconds are written together in one save.
    /// </summary>
    internal override int ExecutionDelay { get { return ALibrary.CardDeckSavingDelay; } }

    // For the request as basically an enqueued method call.
    // The return value indicates whether the request succeeded. If it throws, that indicates
    // that the request failed. 

    protected override async Task<bool> Execute() {
      if (!IsCancelled) {
        try {
          System.IO.StringWriter writer = new System.IO.StringWriter();
          // The whole deck is written as it stands when the request runs, so it includes every
          // change made during the delay.
          library.CardTree.CardDeck.Write(new JsonWriter(writer));
          string convertedCardDeck = writer.ToString();
          await BookFileHelper.CreateFileByPathAsync(library.LibraryFolder, "LibraryMetadata.json", convertedCardDeck);
          convertedCardDeck.Length.ToString();
          succeeded = true;
          convertedCardDeck = null;
        } catch (RequestCancellationException) { /* normal if fast sections */
        } catch (Exception ) {
          AnalyticsTracker.CountError(49);
        }
      }
      return CompleteRequest(library.SaveCardDeckRequests);
    }
  }
}
