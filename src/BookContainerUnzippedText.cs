/*
 * Presents a plain text stream as a container: only "*.txt" returns the whole stream's bytes,
 * other names yield null, and no entry name is kept.
 */
using System.IO;

namespace Scriptorium
{
	internal class BookContainerUnzippedText : ABookContainer
	{
		private MemoryStream containerStream;

		internal BookContainerUnzippedText(MemoryStream containerStream)
			: base("text/plain")
		{
			this.containerStream = containerStream;
		}

		internal override byte[] GetEntry(string entryName)
		{
			byte[] buf = null;
			if (entryName == "*.txt")
			{
				buf = containerStream.ToArray();
			}
			return buf;
		}

		internal override string GetLastEntryName()
		{
			return null;
		}
	}
}
