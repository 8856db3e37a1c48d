/*
 * Debug-only assertion helpers: every method carries Conditional("DEBUG"), so in builds without
 * that symbol the calls and the evaluation of their arguments disappear. Assert throws
 * InvalidOperationException on a false condition while AssertShouldThrow is true. TripWire does
 * the same only under TripWireShouldThrow, which starts false, so trip wires stay silent.
 */
using System;
using System.Diagnostics;

namespace Scriptorium
{
    /// <summary>
    /// Assertion and Invariant Checking functionality
    /// For more thorugh checks, configure the build to use DEBUG
    /// </summary>
    internal static class Invariant
    {
        static bool AssertShouldThrow = true;

        /// <summary>
        /// Starts false, and nothing in this class changes it.
        /// </summary>
        static bool TripWireShouldThrow = false;

        [Conditional("DEBUG")]
        internal static void Assert(bool condition)
        {
            if (!condition && AssertShouldThrow)
            {
                throw new InvalidOperationException("Invariant Assertion Failed");
            }
        }

        [Conditional("DEBUG")]
        internal static void Assert(bool condition, string message)
        {
            if (!condition && AssertShouldThrow)
            {
                throw new InvalidOperationException("Invariant Assertion Failed: "+ message);
            }
        }

        [Conditional("DEBUG")]
        internal static void TripWire(bool condition)
        {
            if (!condition && TripWireShouldThrow)
            {
                throw new InvalidOperationException("Invariant TripWire Failed");
            }
        }

        [Conditional("DEBUG")]
        internal static void TripWire(bool condition, string message)
        {
            if (!condition && TripWireShouldThrow)
            {
                throw new InvalidOperationException("Invariant TripWire Failed: " + message);
            }
        }
    }
}
