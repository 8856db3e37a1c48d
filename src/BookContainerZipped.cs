/*
 * Reads entries from a zip archive held in a caller-owned stream, which the container rewinds and
 * reopens on every lookup.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace Scriptorium
{
	internal class BookContainerZipped : ABookContainer
	{
		private Stream containerStream;
		private string lastEntryName;

		internal BookContainerZipped(Stream containerStream, string mimetype)
			: base(mimetype)
		{
			this.containerStream = containerStream;
		}

		/// <summary>
		/// Matches an exact name, or a "*suffix" pattern against the lowercased entry name, so
		/// "*.opf" finds "OEBPS/Content.OPF". The first match wins and its name becomes the last
		/// entry name; with no match the previous name is kept.
		/// </summary>
		internal override byte[] GetEntry(string entryName)
		{
			byte[] bytes = null;  // Returns null if file with given name cannot be found
			containerStream.Seek(0, SeekOrigin.Begin);

			// IsStreamOwner false leaves containerStream open for later lookups.
			ZipFile zipFile = new ZipFile(containerStream) { IsStreamOwner = false };
			foreach (ZipEntry ze in zipFile)
			{
				if (ze.Name == entryName || (entryName[0] == '*' && ze.Name.ToLower().EndsWith(entryName.Substring("*".Length))))
				{
					lastEntryName = ze.Name;
					byte[] buf = new byte[4096];
					Stream zipStream = zipFile.GetInputStream(ze);
					MemoryStream memoryStream = new MemoryStream();
					StreamUtils.Copy(zipStream, memoryStream, buf);
					bytes = memoryStream.ToArray();
					break;
				}
			}

			return bytes;
		}

		internal override string GetLastEntryName()
		{
			return lastEntryName;
		}
	}
}
