/*
 * Builds the text of an OPF 2.0 package document from Mobi metadata tags, a list of file names and
 * a table of Mobi items. The output is written in order: metadata, manifest, spine, then guide.
 * The manifest lists every file name first, then each Mobi item marked Used, with item ids
 * numbered by one counter across both groups, and finally the NCX entry. Only html and xhtml files
 * from the file name list go into the spine. The cover lookup in the metadata section marks its
 * item Used, which is what brings it into the manifest.
 */
using System;
using System.Text;
using System.Linq;
using System.IO;
using System.Net;
using System.Collections.Generic;

namespace Scriptorium
{
  class OpfBuilder
  {
    Dictionary<MobiTag, List<String>> metadata;
    IEnumerable<string> fileNames;
    Dictionary<int, MobiItem> mobiItems;
    bool isK8;
    bool printReplica;
    string guideText;
    string bookId;
    string startingOffset;
    /// <summary>
    /// Keys are lowercase because extensions are lowercased before each lookup.
    /// </summary>
    static Dictionary<string, string> mimetypeByExtension = new Dictionary<string,string>
    {
      {".jpg", "image/jpeg"},
      {".jpeg", "image/jpeg"},
      {".png", "image/png"},
      {".gif", "image/gif"},
      {".svg", "image/svg+xml"},
      {".xhtml", "application/xhtml+xml"},
      {".html", "text/x-oeb1-document"},
      {".pdf", "application/pdf"},
      {".ttf", "application/x-font-ttf"},
      {".otf", "application/x-font-opentype"},
      {".css", "text/css"},
    };
    
    
    public OpfBuilder(Dictionary<MobiTag, List<String>> metadata, IEnumerable<string> filenames, Dictionary<int, MobiItem> mobiItems, MobiHeader mobiHeader, string guidetext)
    {
      this.metadata = metadata;
      this.fileNames = filenames;
      this.mobiItems = mobiItems;
      this.isK8 = mobiHeader.IsK8;
      this.printReplica = mobiHeader.IsPrintReplica;
      this.guideText = guidetext;
      // The dictionary indexer throws if the metadata has no UniqueID entry, so that tag with at
      // least one value is required.
      this.bookId = this.metadata[MobiTag.UniqueID][0];
    }
    
    internal string BuildOpf(string ncxFileName, bool hasObfuscatedFonts=false)
    {
      StringBuilder data = new StringBuilder();
      data.Append("<?xml version='1.0' encoding='utf-8'?>\n");
      data.Append("<package version='2.0' xmlns='http://www.idpf.org/2007/opf' unique-identifier='uid'>\n");
      data.Append("<metadata xmlns:dc='http://purl.org/dc/elements/1.1/' xmlns:opf='http://www.idpf.org/2007/opf'>\n");
      if (this.isK8 & hasObfuscatedFonts)
      {
        data.AppendFormat("<dc:identifier opf:scheme='UUID'>urn:uuid:{0}</dc:identifier>\n", WebUtility.HtmlEncode(this.bookId));
      }
      
      // Each tag writes one element per value and nothing when absent.
      AppendOpfElement(data, MobiTag.Title, "<dc:title>{0}</dc:title>");
      AppendOpfElement(data, MobiTag.Language, "<dc:language>{0}</dc:language>");
      AppendOpfElement(data, MobiTag.UniqueID, "<dc:identifier id='uid'>{0}</dc:identifier>");
      AppendOpfElement(data, MobiTag.Creator, "<dc:creator>{0}</dc:creator>");
      AppendOpfElement(data, MobiTag.Contributor, "<dc:contributor>{0}</dc:contributor>");
      AppendOpfElement(data, MobiTag.Publisher, "<dc:publisher>{0}</dc:publisher>");
      AppendOpfElement(data, MobiTag.Source, "<dc:source>{0}</dc:source>");
      AppendOpfElement(data, MobiTag.Type, "<dc:type>{0}</dc:type>");
      AppendOpfElement(data, MobiTag.ISBN, "<dc:identifier opf:scheme='ISBN'>{0}</dc:identifier>");
      AppendOpfElement(data, MobiTag.Description, "<dc:description>{0}</dc:description>");
      AppendOpfElement(data, MobiTag.Published, "<dc:date opf:event='publication'>{0}</dc:date>");
      AppendOpfElement(data, MobiTag.Rights, "<dc:rights>{0}</dc:rights>");
      
      List<String> subjects;
      if (metadata.TryGetValue(MobiTag.Subject, out subjects))
      {
        List<String> subjectCodes = null;
        metadata.TryGetValue(MobiTag.SubjectCode, out subjectCodes);
        // Subjects pair with subject codes by index; three subjects with two codes give two
        // subjects with BASICCode and one without.
        for (int i = 0; i < subjects.Count; i++)
        {
          if (subjectCodes != null && i < subjectCodes.Count)
          {
            data.AppendFormat("<dc:subject BASICCode='{0}'>{1}</dc:subject>\n", WebUtility.HtmlEncode(subjectCodes[i]), Utilities.Escape(subjects[i]));
          }
          else
          {
            data.AppendFormat("<dc:subject>{0}</dc:subject>\n", Utilities.Escape(subjects[i]));
          }
        }
      }
      
      string mobiCover = null;
      List<String> values;
      if (metadata.TryGetValue(MobiTag.CoverOffset, out values))
      {
        // The first CoverOffset value is parsed as an int key into mobiItems; int.Parse throws on
        // non-numeric text.
        int val = int.Parse(values[0]);
        MobiItem item;
        if (mobiItems.TryGetValue(val,out item))
        {
          mobiCover = item.Name;
          data.Append("<meta name='cover' content='cover_img' />\n");
          // This must happen before the manifest loop, which only writes Used items.
          item.Used = true;
        }
      }
      
      List<String> prices, currencies;
      // Prices are written only when currencies exist in equal number, each as "currency price".
      if ((metadata.TryGetValue(MobiTag.Price, out prices)) && (metadata.TryGetValue(MobiTag.Currency, out currencies)) && (prices.Count == currencies.Count))
      {
        for (int i = 0; i < prices.Count; i++)
        {
          data.AppendFormat("<meta name='price' content='{0} {1}' />\n", WebUtility.HtmlEncode(currencies[i]), WebUtility.HtmlEncode(prices[i]));
        }
      }
      
      if (metadata.TryGetValue(MobiTag.ThumbOffset, out values))
      {
        int val = int.Parse(values[0]);
        MobiItem item;
        if (mobiItems.TryGetValue(val, out item))
        {
          // Unlike the cover, the thumbnail item is only named here and not marked Used.
          data.AppendFormat("<meta name='Cover ThumbNail Image' content='{0}' />\n", WebUtility.HtmlEncode(item.Name));
        }
      }
      
      data.Append("</metadata>\n");
      data.Append("<manifest>\n");
      
      // Shadows the field and collects the manifest ids of html and xhtml files for the spine.
      List<String> fileNames = new List<String>();
      int i1 = 0;
      foreach (string fileName in this.fileNames)
      {
        String ext = Path.GetExtension(fileName).ToLower();
        String fileType;
        if (!mimetypeByExtension.TryGetValue(ext, out fileType))
        {
          // Unrecognised extensions on listed files get "unknown", while Mobi items below use the
          // bare extension.
          fileType = "unknown";
        }
        String id = String.Format("item{0}", i1);
        data.AppendFormat("<item id='{0}' media-type='{1}' href='{2}' />\n", id, fileType, WebUtility.HtmlEncode(fileName));
        if ((ext == ".xhtml") || (ext == ".html"))
        {
          fileNames.Add(id);
        }
        i1 ++;
      }

      foreach (MobiItem mi in this.mobiItems.Values)
      {
        if (mi.Used)
        {
          String fileName = mi.Name;
          String ext = Path.GetExtension(fileName).ToLower();
          String fileType;
          if (!mimetypeByExtension.TryGetValue(ext, out fileType))
          {
            // actual file extension as placeholder
            fileType = ext.Substring(1);
          }
          String id;
          // for mobi_cover_image usage
          if (fileName == mobiCover)
          {
            id = "cover_img";
          }
          else
          {
            // i1 continues from the file name loop, so ids stay distinct; it still advances for
            // the cover, leaving that number unused.
            id = String.Format("item{0}", i1);
          }
          if ((ext == ".ttf") || (ext == ".otf"))
          {
            data.AppendFormat("<item id='{0}' media-type='{1}' href='{2}' />\n", id, WebUtility.HtmlEncode(fileType), WebUtility.HtmlEncode(fileName));
          }
          else
          {
            data.AppendFormat("<item id='{0}' media-type='{1}' href='{2}' />\n", id, WebUtility.HtmlEncode(fileType), WebUtility.HtmlEncode(fileName));
          }
          i1 ++;
        }
      }

      // The id ncx is the one the spine's toc attribute names.
      data.AppendFormat("<item id='ncx' media-type='application/x-dtbncx+xml' href='{0}'></item>\n", WebUtility.HtmlEncode(ncxFileName));

      data.Append("</manifest>\n");
      data.Append("<spine toc='ncx'>\n");
      foreach (string f in fileNames)
      {
        data.AppendFormat("<itemref idref='{0}'/>\n", f);
      }

      data.Append("</spine>\n");
      
      // No guide is written for print replica books; guideText is inserted verbatim after any text
      // reference.
      if (!printReplica)
      {
        string spineOffset = "";
        if (!isK8 && startingOffset != null)
        {
          string offset = startingOffset;
          // Only the first entry of fileNames is considered, since the loop breaks after one pass.
          foreach (string f in this.fileNames)
          {
            spineOffset = String.Format("<reference type='text' href='{0}#filepos{1}' />\n", f[1],offset);
            break;
          }
        }
        data.AppendFormat("<guide>\n{0}{1}</guide>\n",spineOffset,this.guideText);
      }
      data.Append("</package>\n");
      return data.ToString();
    }
    
    /// <summary>
    /// Writes one formatted element per value of the tag, each value escaped, and nothing if the
    /// tag is absent.
    /// </summary>
    private void AppendOpfElement(StringBuilder data, MobiTag mobiTag, string opfElementFormat)
    {
      List<String> values;
      if (metadata.TryGetValue(mobiTag, out values))
      {
        foreach (string value in values)
        {
          data.AppendFormat(opfElementFormat, Utilities.Escape(value));
        }
      }
    }
  }
}
