using System;

namespace Scriptorium
{
    /// <summary>
    ///     Exception thrown at a checkpoint after cancellation.
    /// </summary>
    internal class RequestCancellationException : Exception
    {
        /// <summary>
        /// Thrown by cancellation checkpoints; request bodies catch it and finish quietly instead
        /// of recording an error.
        /// </summary>
        internal RequestCancellationException() : base("ARequest is cancelled") { }
    }
}
