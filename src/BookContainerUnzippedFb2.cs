/*
 * Presents a raw FB2 stream as a container: only the name "*.fb2" returns the stream's full
 * contents and any other name returns null. No entry name is tracked.
 */
using System.IO;

namespace Scriptorium
{
	internal class BookContainerUnzippedFb2 : ABookContainer
	{
		private MemoryStream containerStream;

		internal BookContainerUnzippedFb2(MemoryStream containerStream)
			: base("application/fb2+xml")
		{
			this.containerStream = containerStream;
		}

		internal override byte[] GetEntry(string entryName)
		{
			byte[] buf = null;
			if (entryName == "*.fb2")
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
