/*
 * Splits a Mobi file held in memory into the sections of its Palm database layout.
 * CreateSectionCollection checks the identity at bytes 0x3C to 0x44 and returns null unless it is
 * BOOKMOBI or TEXtREAd. The constructor reads the section count at offset 76, then 8-byte table
 * entries from offset 78, each an offset followed by attributes. A final entry holding the file
 * length lets LoadSection cut section i from offset i to offset i + 1.
 */
using System;

namespace Scriptorium
{
  class SectionCollection
  {
    private readonly ByteSpan data;
    private readonly ByteSpan palmHeader;
    public readonly ByteSpan palmName;
    public readonly string ident;
    public readonly int sectionCount;
    private readonly int fileLength;
    public readonly int[] sectionOffsets;
    private readonly int[] sectionAttributes;

    private SectionCollection(ByteSpan data, String ident)
    {
      this.data = data;
      this.palmHeader = data.Head(78);
      this.ident = ident;

      this.palmName = this.data.Head(32);
      this.sectionCount = Utilities.UnpackShort(this.palmHeader, 76);
      this.fileLength = this.data.Length;

      // There is one extra slot for the end sentinel; with 3 sections, entries sit at 78, 86 and
      // 94, and index 3 holds the file length.
      this.sectionOffsets = new int[this.sectionCount + 1];
      this.sectionAttributes = new int[this.sectionCount + 1];

      for (int start = 0; start < this.sectionCount; start++)
      {
        this.sectionOffsets[start] = Utilities.UnpackInt(this.data, 78 + start * 8);
        this.sectionAttributes[start] = Utilities.UnpackInt(this.data, 78 + start * 8 + 4);
      }
      this.sectionOffsets[this.sectionCount] = this.fileLength;
      this.sectionAttributes[this.sectionCount] = 0;
    }

    public static SectionCollection CreateSectionCollection(byte[] mobiData)
    {
      ByteSpan span = new ByteSpan(mobiData);
      String ident = Utilities.UnpackASCII(span.Span(0x3C, 0x44));
      if ((ident != "BOOKMOBI") && (ident != "TEXtREAd"))
      {
        return null;
      }
      return new SectionCollection(span, ident);
    }

    static string DateTimeFromPalmTime(int palmtime)
    {
      DateTime tmp;
      // Times with the high bit set are counted in seconds from 1904, others from 1970.
      if ((uint)palmtime > 0x7FFFFFFF)
      {
        tmp = new DateTime(1904, 1, 1) + new TimeSpan((uint)palmtime * TimeSpan.TicksPerSecond);
      }
      else
      {
        tmp = new DateTime(1970, 1, 1) + new TimeSpan((uint)palmtime * TimeSpan.TicksPerSecond);
      }
      return tmp.ToString();
    }

    /// <summary>
    /// Valid sections run from 0 to sectionCount - 1; the last one ends at the end of the file.
    /// </summary>
    public ByteSpan LoadSection(int section)
    {
      int before = this.sectionOffsets[section];
      int after = this.sectionOffsets[section + 1];
      return this.data.Span(before, after);
    }
  }
}
