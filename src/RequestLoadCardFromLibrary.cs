/*
 * Loads one book card from the library into the in-memory card deck as a keyed, queued request.
 * AddRequest, under a lock on the library's request list, reuses a pending request for the same
 * key or adds and starts a new one. Execute fetches the library's copy of the card. If the library
 * has none, it either saves the device copy there or rebuilds the card from the book manifest. It
 * then copies a newer cover to the device, merges properties, adds a newly built card to the deck
 * and writes the card back on the device.
 */
using System;
using System.Threading.Tasks;

namespace Scriptorium
{
	internal sealed class RequestLoadCardFromLibrary : ALibraryRequest
	{
		private SFolder libraryBookFolder;
		/// <summary>
		/// Timestamp of the library folder, passed on to the copy load, the new card's load time
		/// and the property merge.
		/// </summary>
		private DateTime libraryFolderTimeStamp;

		private RequestLoadCardFromLibrary(ALibrary Library, string key, SFolder libraryBookFolder, DateTime libraryFolderTimeStamp)
			: base(Library, key)
		{
			this.libraryBookFolder = libraryBookFolder;
			this.libraryFolderTimeStamp = libraryFolderTimeStamp;
		}

		protected override ALibraryRequest Clone()
		{
			// The copy keeps the folder and timestamp so it loads the same library state as this
			// request.
			return new RequestLoadCardFromLibrary(library, Key, libraryBookFolder, libraryFolderTimeStamp);
		}

		/// <summary>
		/// When a request for the key is already pending, its task is returned and the folder and
		/// timestamp given here are ignored.
		/// </summary>
		internal static Task<Task<bool>> AddRequest(ALibrary Library, string key, SFolder libraryBookFolder, DateTime libraryFolderTimeStamp)
		{
			lock (Library.LoadCardFromLibraryRequests)
			{
				var request = ALibrary.GetExistingRequest(Library.LoadCardFromLibraryRequests, key);
				if (request == null)
				{
					request = new RequestLoadCardFromLibrary(Library, key, libraryBookFolder, libraryFolderTimeStamp);

					Library.LoadCardFromLibraryRequests.Add(request);
					request.StartNextDelayedRequest(Library.LoadCardFromLibraryRequests);
				}
				return request.ExecutionStarterTask;
			}
		}

		protected override string TypeName => "Load Card From Library";

		protected override async Task<bool> Execute()
		{
			// When cancelled or offline nothing is loaded, but the request is still completed
			// below.
			if (!IsCancelled && NetworkConnectionStatus.IsConnected)
			{
				var cardInMemory = (ABookCard)library.CardTree.CardDeck.Get(Key);
				try
				{
					bool bookCardNeedsToBeCreated = false;
					// A card missing from the deck is built as a cloud-only card, but it is added
					// to the deck only after every step has succeeded.
					if (cardInMemory == null)
					{
						bookCardNeedsToBeCreated = true;
						cardInMemory = ABookCard.CreateBookCard(library, Key);
						cardInMemory.IsAvailableOffLine = false;
						cardInMemory.WasUploadedToCloud = true;
						cardInMemory.IsFoundOnCloud = true;
						cardInMemory.UpdateLibraryMapping(libraryBookFolder);
						cardInMemory.SetTimeLoaded(libraryFolderTimeStamp);
					}

					cardInMemory.SyncError_SyncBookCard = false;
					ABookCard libraryCard = await cardInMemory.LoadCopyFromLibraryAsync(libraryFolderTimeStamp);
					// The library holds no readable copy: a device copy is written there and read
					// back, and otherwise the manifest is the only source left.
					if (libraryCard == null)
					{
						CheckInterruptingCancellation();
						if (cardInMemory.IsAvailableOffLine)
						{
							await cardInMemory.SaveInLibraryAsync(library);
							CheckInterruptingCancellation();

							libraryCard = await cardInMemory.LoadCopyFromLibraryAsync(libraryFolderTimeStamp);
						}
						else
						{
							// Without a manifest the library folder is invalidated with the ".err"
							// argument, and the exception lands in the general catch, which flags
							// a sync error.
							if (cardInMemory.libraryBookManifest.IsNull)
							{
								await cardInMemory.InvalidateBookFolderInLibraryAsync(library.CardTree, ".err");
								AnalyticsTracker.CountError(110);

								throw new System.IO.FileNotFoundException("BookManifest.json not found in the library for " + Key);
							}
							else
							{
								var bookManifestContent = await cardInMemory.ReadTextFromLibraryAsync(cardInMemory.libraryBookManifest);
								CheckInterruptingCancellation();

								var stringReader = new System.IO.StringReader(bookManifestContent);
								var bookManifestJson = new BookManifest2(new JsonParser(stringReader));
								// The card rebuilt from the manifest is saved so that later loads
								// find the library copy directly.
								libraryCard = bookManifestJson.TransferToBookCard(library.CardTree, cardInMemory, Key);
								await libraryCard.SaveInLibraryAsync(library);
							}
						}
					}

					CheckInterruptingCancellation();
					// This is evaluated before CopyPropertiesFrom runs, so it compares the
					// device's cover timestamp with the library's. Only books kept offline need
					// the cover file on the device.
					bool isNewerCover = cardInMemory.IsAvailableOffLine && cardInMemory.CoverPageImageTimestamp < libraryCard.CoverPageImageTimestamp;
					if (libraryCard.CoverPageImageNotUploaded)
					{
						libraryCard.CoverPageImageNotUploaded = false;
					}
					if (isNewerCover)
					{
						cardInMemory.CoverPageImageNotUploaded = false;
						var bookFolder = await library.LibraryFolder.GetFolderAsync(cardInMemory.Key);
						await cardInMemory.CopyFileToDeviceAsync(cardInMemory.libraryBookFolder, default(SFile), libraryCard.CoverPageImage, bookFolder);
					}

					bool needsUpdate = false;
					// needsUpdate collects three independent reasons so the card is written on the
					// device only once.
					if (cardInMemory.CopyPropertiesFrom(libraryCard, libraryFolderTimeStamp))
					{
						needsUpdate = true;
					}

					if (!cardInMemory.WasUploadedToCloud)
					{
						cardInMemory.WasUploadedToCloud = true;
						needsUpdate = true;
					}

					if (bookCardNeedsToBeCreated)
					{
						// The deck is locked around the add, because a new card joins the shared
						// deck only here.
						lock (library.CardTree.CardDeck)
						{
							library.CardTree.CardDeck.Add(cardInMemory);
						}
						needsUpdate = true;
					}

					if (needsUpdate)
					{
						library.CardTree.UpdateCardOnDevice(cardInMemory, dealCard: true);
					}

					succeeded = true;

				}
				catch (RequestCancellationException)
				{
				}
				catch (Exception ex)
				{
					// Any other failure marks the card so its sync error is visible, then lets the
					// library inspect the exception.
					AnalyticsTracker.CountError(60);
					if (cardInMemory != null)
					{
						cardInMemory.SyncError_SyncBookCard = true;
					}
					library.CheckLibraryException(ex);
				}
			}

			// Completing through the library's list of these requests lets the next delayed
			// request for this list start.
			return CompleteRequest(library.LoadCardFromLibraryRequests);
		}
	}
}
