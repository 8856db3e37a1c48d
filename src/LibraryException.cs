/*
 * An exception that pairs its message with an error code, which depends on the constructor used.
 */
using System;

namespace Scriptorium
{
	internal sealed class LibraryException : Exception
	{
		internal readonly string ErrorCode;

		internal LibraryException (string message) : base(message)
		{
			// Without a code argument, the code defaults to "Error".
			this.ErrorCode = "Error";
		}

		internal LibraryException(string code, string message) : base(message)
		{
			this.ErrorCode = code;
		}
	}
}
