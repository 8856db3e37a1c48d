/*
 * Runs a keyed library request once a delay ends or a caller starts it early, and can queue a
 * repeat when it is duplicated. Each request shares a list with its peers, and that list is both
 * the queue and the lock. Completing a request removes it from the list, re-queues a clone if one
 * was asked for, and starts the next waiting request within the concurrency limit.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Scriptorium {
	abstract class ALibraryRequest {
		internal readonly string Key;
		protected readonly ALibrary library;
		private System.Threading.CancellationTokenSource delayCancellationTokenSource;
		/// <summary>
		/// The continuation runs Execute whether the delay elapses or is cancelled, so cancelling
		/// the token is what starts execution.
		/// </summary>
		private readonly Task<Task<bool>> executionStarterTask;
		private bool isCancelled;
		private bool needsRepetition;
		protected bool succeeded;
		protected abstract ALibraryRequest Clone();
		protected abstract string TypeName { get; }
		protected ALibraryRequest(ALibrary Library, string key) {
			library = Library;
			Key = key;
			delayCancellationTokenSource = new System.Threading.CancellationTokenSource();
			// ExecutionDelay is virtual and read during construction; int.MaxValue waits until
			// StartExecution is called.
			executionStarterTask = Task.Delay(ExecutionDelay, delayCancellationTokenSource.Token)
				.ContinueWith(delayTask => Execute());
		}
		internal static Task<Task<bool>> DelayResult(int delay, bool result) => Task.Delay(0).ContinueWith(ct => Task.Delay(delay).ContinueWith(ct2 => result));
		internal string Name => Key != null ? TypeName + " " + Key : TypeName;
		internal Task<Task<bool>> ExecutionStarterTask => executionStarterTask;
		internal bool IsExecutionStarted => delayCancellationTokenSource == null;
		protected bool IsCancelled => isCancelled;
		internal virtual bool DuplicationsExpected => true;
		internal virtual int MaxConcurrentExecutions => ALibrary.MaxConcurrentMiscSyncs;
		internal virtual int ExecutionDelay => int.MaxValue;
		internal void StartNextDelayedRequest(List<ALibraryRequest> requests) {
			// Only requests that wait indefinitely start the next queued one.
			if (ExecutionDelay == int.MaxValue) {
				int numConcurrent = 0;
				ALibraryRequest lastDelayedRequest = null;
				for (int i = 0; i < requests.Count; i++)
					if (!requests[i].IsCancelled) {
						if (!requests[i].IsExecutionStarted)
							lastDelayedRequest = requests[i];
						else
							numConcurrent++;
						// With a limit of 2 and the list [started, started, waiting], the third
						// entry hits 2 and nothing is started.
						if (numConcurrent == MaxConcurrentExecutions && lastDelayedRequest != null) {
							lastDelayedRequest = null;
							break;
						}
					}
				lastDelayedRequest?.StartExecution();
			}
		}
		protected virtual async Task<bool> Execute() {
			await Task.Delay(0);
			return false;
		}
		internal void Duplicate() {
			if (!IsCancelled && IsExecutionStarted)
				needsRepetition = true;
		}
		internal void StartExecution() {
			if (delayCancellationTokenSource != null) {
				var cts = delayCancellationTokenSource;
				// Cleared before Cancel, so the request already reads as started when Execute can
				// run.
				delayCancellationTokenSource = null;
				cts.Cancel();
				cts.Dispose();
			}
		}
		internal void Cancel() {
			if (!isCancelled) {
				isCancelled = true;
				// Starting a cancelled request lets its starter task complete.
				if (!IsExecutionStarted)
					StartExecution();
			}
		}
		protected void CheckInterruptingCancellation() {
			if (isCancelled)
				throw new RequestCancellationException();
		}
		/// <summary>
		/// The list is the shared queue and is also the lock. A requested repetition re-queues a
		/// clone before the next request is started.
		/// </summary>
		protected bool CompleteRequest(List<ALibraryRequest> requests) {
			lock (requests) {
				requests.Remove(this);
				if (needsRepetition) {
					if (!IsCancelled)
						requests.Add(Clone());
				}
				StartNextDelayedRequest(requests);
			}
			// A cancelled request counts as completed.
			return isCancelled || succeeded;
		}
	}
}
