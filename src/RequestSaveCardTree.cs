/*
 * Saves the library's card tree to LibraryFolderTree.json in the library folder as a delayed
 * request queued in the library's SaveCardTreeRequests list. The JSON holds the tree's query, the
 * current group's path and that group's first visible item. Callers share one pending save because
 * AddRequest reuses an existing request from that list.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

namespace Scriptorium
{
	internal sealed class RequestSaveCardTree : ALibraryRequest
	{
		private RequestSaveCardTree(ALibrary Library)
			: base(Library, null)
		{
		}

		protected override ALibraryRequest Clone()
		{
			return new RequestSaveCardTree(library);
		}

		internal static Task<Task<bool>> AddRequest(ALibrary Library)
		{
			// The lock on the list makes the lookup and the add one step, so two concurrent
			// callers cannot each queue a new save.
			lock (Library.SaveCardTreeRequests)
			{
				ALibraryRequest existingRequest = ALibrary.GetExistingRequest(Library.SaveCardTreeRequests, null);
				if (existingRequest == null)
				{
					existingRequest = new RequestSaveCardTree(Library);
					Library.SaveCardTreeRequests.Add(existingRequest);
					existingRequest.StartNextDelayedRequest(Library.SaveCardTreeRequests);
				}
				// Callers get the starter task, whose inner task carries the save's result once
				// execution begins.
				return existingRequest.ExecutionStarterTask;
			}
		}

		protected override string TypeName => "Tree";

		internal override int ExecutionDelay => ALibrary.CardTreeSavingDelay;

		protected override async Task<bool> Execute()
		{
			if (!IsCancelled)
			{
				try
				{
					CardTree2 cardTree = library.CardTree;
					StringWriter sw = new StringWriter();
					CardGroup.RootWrite(cardTree, new JsonWriter(sw), cardTree.Query, cardTree.CurrentGroup.GetCardGroupPath(), cardTree.CurrentGroup.FirstVisible);
					string text = sw.ToString();
					_ = text.Length;
					await BookFileHelper.CreateFileByPathAsync(library.LibraryFolder, "LibraryFolderTree.json", text);
					succeeded = true;
				}
				catch (RequestCancellationException)
				{
				}
				catch (Exception)
				{
					AnalyticsTracker.CountError(50);
				}
			}
			// CompleteRequest runs whether the save succeeded, failed or was cancelled, and its
			// result is returned.
			return CompleteRequest(library.SaveCardTreeRequests);
		}
	}
}
