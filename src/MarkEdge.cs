using System;

namespace Scriptorium
{
	/// <summary>
	/// One end of a bookmark range inside a book: the section file plus a path of element indices
	/// and a character offset within the last element.
	/// </summary>
	internal class MarkEdge
	{
		private const string BbrProtocol = "bbr://";

		private string sectionFileName;
		private string position;
		private int[] pathIndices;
		private bool charOffsetIsFromBegin;
		private int charOffset;

		private MarkEdge(string sectionFileName, string position)
		{
			this.sectionFileName = sectionFileName;
			this.position = position;

			// A '.' after the path (past index 0) means the offset counts from the element's
			// start; otherwise the part after ':' is used and the offset counts from its end,
			// which the ordering in Compare depends on.
			string[] parts;
			var periodIndex = this.position.IndexOf('.');
			this.charOffsetIsFromBegin = periodIndex > 0;
			if (this.charOffsetIsFromBegin)
				parts = this.position.Split('.');
			else
				parts = this.position.Split(':');

			this.charOffset = (parts.Length > 1) ? int.Parse(parts[1]) : 0;

			if (parts[0] == "root")
			{
				this.pathIndices = PathToRoot;
				return;
			}
			// The path is split on '/', so "x/3/5" yields {0, 3, 5}: whatever stands in the first
			// segment is replaced by 0.
			string[] indicesAsChars = parts[0].Split('/');
			this.pathIndices = new int[indicesAsChars.Length];
			this.pathIndices[0] = 0; // the first index refers to the 'body' element, which is always the first in the FlatFiles enumeration
			for (int i = 1; i < indicesAsChars.Length; i++)
				this.pathIndices[i] = int.Parse(indicesAsChars[i]);
		}

		/// <summary>
		/// Names of the form "SectionN.ext" give N directly, e.g. "Section12.html" gives 12; other
		/// names fall back to their place in the sections array, which is -1 when absent.
		/// </summary>
		private static int GetSectionIndex(string sectionFileName, string[] sections) // determines section place as a consecutive number, regardless of the section file name purpose
		{
			if (sectionFileName.StartsWith("Section"))
			{
				int pos = sectionFileName.IndexOf('.');
				return int.Parse(sectionFileName.Substring("Section".Length, pos - "Section".Length));
			}
			return Array.IndexOf(sections, sectionFileName);
		}

		internal int Compare(MarkEdge that, string[] sections)
		{
			// Different sections are ordered by section index alone, so paths and offsets are only
			// compared within one section.
			if (this.sectionFileName != that.sectionFileName)
				return GetSectionIndex(this.sectionFileName, sections) - GetSectionIndex(that.sectionFileName, sections);

			var indexCount = Math.Min(this.pathIndices.Length, that.pathIndices.Length);
			for (int i = 0; i < indexCount; i++)
			{
				int index1 = this.pathIndices[i];
				int index2 = that.pathIndices[i];
				if (index1 < index2)
					return -1;
				if (index1 > index2)
					return 1;
			}

			// With equal common indices the shorter path is an ancestor: a from-start offset puts
			// it before its descendants, a from-end offset puts it after them.
			if (this.pathIndices.Length < that.pathIndices.Length) // all indices that are common so far are equal but this is top element
			{
				if (this.charOffsetIsFromBegin)
					return -1;
				else
					return 1; // place as earlier one just because there is no need to shift into descendants, as this one is placed at the end of path
			}
			else if (this.pathIndices.Length > that.pathIndices.Length) // all indices that are common so far are equal but this one is descendant
			{
				if (that.charOffsetIsFromBegin)
					return 1;
				else
					return -1; // place as earlier one just because we are in descendant, which is located earlier than full parent path
			}
			else // path is the same for both
			{
				// On the same path a from-start edge always precedes a from-end edge, whatever
				// their offsets.
				if (this.charOffsetIsFromBegin & !that.charOffsetIsFromBegin) // that corresponds "bbr://A2003/root:0"
					return -1;
				if (!this.charOffsetIsFromBegin & that.charOffsetIsFromBegin) // this corresponds "bbr://A2003/root:0"
					return 1;
				if (this.charOffset < that.charOffset)
					return this.charOffsetIsFromBegin ? -1 : 1;
				if (this.charOffset > that.charOffset)
					return this.charOffsetIsFromBegin ? 1 : -1;

				return 0;
			}
		}

		internal static MarkEdge GetStartEdge(string bookref)
		{
			int pos = bookref.IndexOf('@');
			string sectionFileName = bookref.Substring(BbrProtocol.Length, pos - BbrProtocol.Length);
			string[] positions = bookref.Substring(pos + "@".Length).Split('-');
			return new MarkEdge(sectionFileName, positions[0]);
		}

		/// <summary>
		/// Without a '-' the end edge equals the start edge, so a single-point mark has a
		/// zero-length range.
		/// </summary>
		internal static MarkEdge GetEndEdge(string bookref)
		{
			int pos = bookref.IndexOf('@');
			string sectionFileName = bookref.Substring(BbrProtocol.Length, pos - BbrProtocol.Length);
			string[] positions = bookref.Substring(pos + "@".Length).Split('-');
			return new MarkEdge(sectionFileName, positions.Length>1?positions[1]:positions[0]);
		}

		internal static bool IsBbrProtocol(string bookref)
		{
			return bookref.StartsWith(BbrProtocol);
		}

		internal void ParseHtmlMark(string bookref, out string sectionFileName, out string elementId)
		{
			var parts = bookref.Split('#');
			sectionFileName = parts[0];
			elementId = parts[1];
		}

		internal string SectionFileName
		{
			get { return this.sectionFileName; }
		}

		internal string Position
		{
			get { return this.position; }
		}

		internal int[] PathIndices
		{
			get { return this.pathIndices; }
		}

		internal bool CharOffsetIsFromBegin
		{
			get { return this.charOffsetIsFromBegin; }
		}

		internal int CharOffset
		{
			get { return this.charOffset; }
		}

		/// <summary>
		/// The "root" path is {-1}, which sorts before any real path whose first index is 0.
		/// </summary>
		private static int[] PathToRoot = new int[]{-1};
	}
}
