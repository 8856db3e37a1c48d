using System;

namespace Scriptorium
{
	/// <summary>
	/// Carries only the PDF mimetype; GetEntry always throws, so callers must read the original
	/// file rather than entries.
	/// </summary>
	internal class BookContainerUnzippedPdf : ABookContainer
	{
		internal BookContainerUnzippedPdf()
            : base("application/pdf") { }

		internal override byte[] GetEntry(string entryName)
		{
            throw new Exception("We are not supposed to use the book container for pdf. Initial file is used directly instead");
        }

		internal override string GetLastEntryName()
		{
			return null;
		}
	}
}
