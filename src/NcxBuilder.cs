/*
 * Reads a Mobi book's NCX index into one dictionary per index entry and renders those entries as
 * an NCX XML document with a nested navMap. ParseNcx gets the text table, records and encoding
 * from MobiIndex.getIndexData, fills each entry with defaults and then overwrites them from the
 * record's tag values, looking up strings for tags 3 and 5. ParseNcx stores the result in
 * indexData, and BuildNcx reads it, so ParseNcx must be called first. BuildNcx then walks the
 * entries level by level, recursing into each entry's child range.
 */
using System;
using System.Net;
using System.Text;
using System.Collections.Generic;

namespace Scriptorium
{
  class NcxBuilder
  {
    MobiHeader mobiHeader;
    SectionCollection mobiSections;
    MobiIndex mobiIndex;
    /// <summary>
    /// Taken from the header; -1 means the book has no NCX index, and ParseNcx then yields an empty
    /// list.
    /// </summary>
    int ncxIndex;
    string htmlFileName = null;

    public NcxBuilder(MobiHeader mobiHeader, string htmlFileName)
    {
      this.mobiHeader = mobiHeader;
      this.mobiSections = mobiHeader.mobiSections;
      this.mobiIndex = new MobiIndex(mobiSections, false);
      this.ncxIndex = mobiHeader.ncxidx;
      this.htmlFileName = htmlFileName;
    }

    /// <summary>
    /// Set by ParseNcx; BuildNcx and BuildIndexRecursively read its Count without a null check.
    /// </summary>
    public List<Dictionary<string, Object>> indexData;

    /// <summary>
    /// Maps each tag number in an entry's tag map to the dictionary key it fills; i picks which of
    /// the tag's values is read, and it is 0 in every row.
    /// </summary>
    static STagFieldName[] tagToFieldnameMap =
    {
            new STagFieldName() {tag=1 , fieldname="pos", i=0}, //pos in record
            new STagFieldName() {tag=2 , fieldname="len", i=0},
            new STagFieldName() {tag=3 , fieldname="noffs", i=0}, //noffs in INDX data
            new STagFieldName() {tag=4 , fieldname="hlvl", i=0},
            new STagFieldName() {tag=5 , fieldname="koffs", i=0}, //koffs
            new STagFieldName() {tag=6 , fieldname="pos_fid", i=0}, //pos_fid is a pair  6,1 || 6,2
            new STagFieldName() {tag=21, fieldname="parent", i=0},
            new STagFieldName() {tag=22, fieldname="child1", i=0},
            new STagFieldName() {tag=23, fieldname="childn", i=0}
    };
    private struct STagFieldName
    {
      public int tag;
      public string fieldname;
      public int i;
    }

    ////////////////////////////////////////////////////
    // *** parse the ncx files ***
    public List<Dictionary<string, Object>> ParseNcx()
    {
      List<Dictionary<string, Object>> outTable = new List<Dictionary<string, Object>>();
      if (this.ncxIndex != -1)
      {
        Tuple<Dictionary<int, ByteSpan>, List<SOutTableRecord>, int> parts = this.mobiIndex.getIndexData(this.ncxIndex, "NCX");
        Dictionary<int, ByteSpan> text = parts.Item1;
        List<SOutTableRecord> outVec = parts.Item2;
        int mobiCharEncoding = parts.Item3;
        // Code page 1252 is decoded as Windows-1252, 65000 as ASCII and anything else as UTF-8, so
        // non-ASCII bytes under 65000 are not kept.
        Encoding encoding = (mobiCharEncoding == 1252) ? Encoding.GetEncoding(1252) : (mobiCharEncoding == 65000) ? Encoding.GetEncoding("ascii") : Encoding.UTF8;
        int num = 0;
        foreach (SOutTableRecord entry in outVec)
        {
          var outEntry = new Dictionary<string, Object>();
          outEntry["name"] = entry.text;
          // Defaults give every entry every key, so the int casts in BuildIndexRecursively still
          // work when a record lacks a tag.
          outEntry["pos"] = -1;
          outEntry["len"] = 0;
          outEntry["noffs"] = -1;
          outEntry["text"] = "Unknown Text";
          outEntry["hlvl"] = -1;
          outEntry["kind"] = "Unknown Kind";
          outEntry["pos_fid"] = null;
          outEntry["parent"] = -1;
          outEntry["child1"] = -1;
          outEntry["childn"] = -1;
          // Position of the record in outVec, starting at 0.
          outEntry["num"] = num;
          foreach (STagFieldName tagMapEntry in tagToFieldnameMap)
          {
            if (entry.tagMap.ContainsKey(tagMapEntry.tag))
            {
              int val = entry.tagMap[tagMapEntry.tag][tagMapEntry.i];
              // handle the pair case separately as we need to
              // merge the data together
              if (tagMapEntry.tag == 0x06)
              {
                string posBase32 = Utilities.ToBase32(val, 4);
                // Tag 6 carries two values, read at i and i+1, which are combined into one
                // kindle:pos:fid link string instead of a number.
                string offBase32 = Utilities.ToBase32(entry.tagMap[tagMapEntry.tag][tagMapEntry.i + 1], 10);
                outEntry[tagMapEntry.fieldname] = String.Format("kindle:pos:fid:{0}:off:{1}", posBase32, offBase32);
              }
              else
              {
                outEntry[tagMapEntry.fieldname] = val;
              }
              ByteSpan value;
              // For tags 3 and 5 the value is an offset into the text table; the numeric field
              // keeps that offset, and the decoded string replaces the default only when the
              // offset is present.
              if ((tagMapEntry.tag == 0x03) && text.TryGetValue(val, out value))
              {
                string data = Utilities.UnpackString(encoding, value);
                outEntry["text"] = data;
              }
              if ((tagMapEntry.tag == 0x05) && text.TryGetValue(val, out value))
              {
                //  handle value->kind line
                string data2 = Utilities.UnpackString(encoding, value);
                outEntry["kind"] = data2;
              }
            }
          }
          outTable.Add(outEntry);
          num = num + 1;
        }
      }
      this.indexData = outTable;
      return outTable;
    }


    public string BuildNcx(string title, string ident)
    {
      String ncx_header = @"<?xml version='1.0' encoding='utf-8'?><ncx xmlns='http://www.daisy.org/z3986/2005/ncx/' version='2005-1' xml:lang='en'><head><meta content='{0}' name='dtb:uid'/><meta content='{1}' name='dtb:depth'/><meta content='0' name='dtb:totalPageCount'/><meta content='0' name='dtb:maxPageNumber'/></head><docTitle><text>{2}</text></docTitle><navMap>";
      String ncx_footer = "</navMap></ncx>";
      int maxLevel = 0;
      int count = 0;
      // Starts at level 0 over the whole list; maxLevel and count are shared by ref across all
      // recursive calls.
      String body = BuildIndexRecursively(ref maxLevel, ref count, 0, 0, this.indexData.Count);
      // The depth written is maxLevel + 1, so entries at levels 0 and 1 give depth 2; the ident is
      // HTML-encoded and the title escaped.
      return String.Format(ncx_header, WebUtility.HtmlEncode(ident), (maxLevel + 1), Utilities.Escape(title)) + body + ncx_footer;
    }

    private string BuildIndexRecursively(ref int maxLevel, ref int count, int level, int start, int end)
    {
      // An empty string comes back when the range reaches past the list, for example a child range
      // whose end exceeds Count.
      if ((this.indexData.Count < start) || (this.indexData.Count < end))
      {
        return "";
      }
      String data = "";
      if (maxLevel < level)
      {
        maxLevel = level;
      }
      String ncx_entry = "<navPoint id='{0}' playOrder='{1}'><navLabel><text>{2}</text></navLabel><content src='{3}'/>";
      for (int i = start; i < end; i++)
      {
        var ncxInf = this.indexData[i];
        int hldr = (int)ncxInf["hlvl"];
        // Only entries at the current level are emitted; deeper entries in the range are reached
        // through their parent's child range instead.
        if (hldr != level) continue;
        {
          // count increases once per emitted entry in document order, so ids and playOrder run
          // np_1/1, np_2/2 and so on.
          count = count + 1;
          // The link points at filepos plus the entry's pos, which is -1 when tag 1 was missing.
          String href = String.Format("{0}#filepos{1}", this.htmlFileName, ncxInf["pos"]);
          String entry = String.Format(ncx_entry, String.Format("np_{0}", count), count, Utilities.Escape((String)ncxInf["text"]), WebUtility.HtmlEncode(href));
          data = data + entry;
          // A negative child1 (the default -1) marks a leaf. With child1 = 3 and childn = 5,
          // indices 3 to 5 are searched at the next level, because the end bound of 6 is
          // exclusive.
          if (0 <= (int)ncxInf["child1"])
          {
            data = data + BuildIndexRecursively(ref maxLevel, ref count, (level + 1), (int)ncxInf["child1"], (int)ncxInf["childn"] + 1);
          }
          // The closing tag follows the children, so nested navPoints mirror the hierarchy.
          data = data + "</navPoint>";
        }
      }
      return data;
    }

  }
}
