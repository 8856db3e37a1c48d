/*
 * Turns a book's raw markup into HTML text in three steps. It decodes the text, inserts anchor
 * elements at every byte position something links to, then rewrites position links into href links
 * to those anchors and image record references into item file names. BuildHtmlText is the only
 * entry point and runs the two passes in order. The order matters because anchor insertion works
 * on byte offsets into the raw markup and must happen before any text is rewritten. Image items
 * reached through a reference are marked Used, and a charset meta element is added when the
 * metadata carries a codec.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace Scriptorium
{
    sealed class HtmlBuilder
    {
        public static string BuildHtmlText(MobiHeader mobiHeader, Dictionary<MobiTag, List<string>> metadata, Dictionary<int, MobiItem> mobiItems, List<Dictionary<string, object>> indexData)
        {
            var entryCollection = new MobiDictionary(mobiHeader).BuildEntryCollection();

            var builder = new HtmlBuilder(metadata, mobiHeader.encoding, mobiItems);
            var rawText = mobiHeader.GetRawML();
            var processedText = builder.ProcessAnchors(rawText, indexData, entryCollection);
            return builder.ProcessReferences(processedText);
        }

        private HtmlBuilder(Dictionary<MobiTag, List<string>> metadata, Encoding encoding, Dictionary<int, MobiItem> mobiItems)
        {
            this.mobiItems = mobiItems;
            this.encoding = encoding;
            List<string> codec;
            // Only the first Codec value is used.
            if (metadata.TryGetValue(MobiTag.Codec, out codec))
            {
                this.codec = string.Format("<meta http-equiv='content-type' content='text/html; charset={0}' />", codec[0]);
            }
        }
        private string codec;
        private Dictionary<int, MobiItem> mobiItems;

        private string sourceText;
        private List<Dictionary<string, object>> indexData;
        private Encoding encoding;

        /* 
            ProcessAnchors inserts anchor tags into the HTML at every file position that is referenced by a filepos link or by the index data.
            Each anchor gets the id "filepos<position>", so links to that position can jump to it.
        */
        private string ProcessAnchors(ByteSpan rawText, List<Dictionary<string, object>> indx_data, Dictionary<int, string> entryCollection)
        {
            string sourceText = Utilities.UnpackString(encoding, rawText); // Unpack the information

            // Collect the anchor positions out of the HTML. Any filepos=<number> goes into the filePositions HashSet
            HashSet<int> filePositions = new HashSet<int>();
            // This pass only collects positions; the decoded text is not used afterwards.
            for (var match = Regex.Match(sourceText, "<[^<>]+filepos=['\"]?(\\d+)['\"]?[^<>]*>", RegexOptions.IgnoreCase); match.Success; match = match.NextMatch())
            {
                int value;
                if (int.TryParse(match.Groups[1].Captures[0].Value, out value))
                {
                    filePositions.Add(value);
                }
            }
            // Again, any  positions from indx_data that is greater than zero is added to filePositions
            foreach (var indexEntry in indx_data)
            {
                // Each index entry must hold an int under "pos"; zero and negative positions are
                // ignored.
                int pos = (int)indexEntry["pos"];
                if (0 < pos) filePositions.Add(pos);
            }
            // Both filePositions and entryCollection are being combined into entryCollection
            foreach (var position in filePositions)
            {
                string entry;
                if (!entryCollection.TryGetValue(position, out entry)) entry = "";
                // Anchors are appended after any text already stored for that position, so both
                // land at the same place.
                entryCollection[position] = string.Format("{0}<a id=\"filepos{1}\" />", entry, position);
            }

            // Size of all entryies in entryCollection
            int relocation = 0;
            foreach (var entry in entryCollection)
            {
                int position = entry.Key;
                if (0 < position && position < rawText.Length)
                {
                    // The total is used only as a capacity hint for the StringBuilder.
                    relocation += entry.Value.Length;
                }
            }

            int relocatedIndex = 0;
            StringBuilder builder = new StringBuilder(sourceText.Length + relocation);
            // Positions are byte offsets into rawText, so the raw bytes are cut between
            // consecutive positions and each piece is decoded on its own. For raw text "abcdef"
            // and position 3, the output is "abc", then the anchor, then "def". Cutting by bytes
            // keeps positions right when the encoding uses several bytes per character.
            foreach (var entry in entryCollection.OrderBy(entry => entry.Key))  // Using LINQ to order entryCollection by entry.Key (in ascending order)
            {
                int position = entry.Key;
                // Position 0 and positions past the end get no inserted text.
                if (position == 0 || rawText.Length < position) continue;

                builder.Append(Utilities.UnpackString(encoding, rawText.Span(relocatedIndex, position)));
                builder.Append(entryCollection[position]);
                relocatedIndex = position;
            }
            // Appends what follows the last anchor, or the whole text if nothing was inserted.
            builder.Append(Utilities.UnpackString(encoding, rawText.Span(relocatedIndex, rawText.Length)));
            this.sourceText = builder.ToString();
            this.indexData = indx_data;
            return this.sourceText;
        }
        /*
            ProcessReferences turns filepos references into href links to the anchors and replaces recindex image references with the names of the image files.
        */
        private string ProcessReferences(string sourceText)
        {
            // Leading zeros are dropped so that the href matches the id built from the parsed
            // number: filepos=00042 becomes href="#filepos42".
            sourceText = Regex.Replace(sourceText, "<a([^>]*)filepos=['\"]?0*(\\d+)['\"]?([^>]*)>", "<a$1href=\"#filepos$2\"$3>", RegexOptions.IgnoreCase);
            // Removes anchors with no attributes and no content; the anchors inserted earlier
            // carry an id and are kept.
            sourceText = Regex.Replace(sourceText, "(<a\\s*/>)|(<a\\s*>\\s*</a>)", "", RegexOptions.IgnoreCase);

            // The capturing group keeps each img tag in the result, so odd indexes hold tags and
            // even indexes hold the text between them.
            string[] parts = Regex.Split(sourceText, "(<img[^>]*>)", RegexOptions.IgnoreCase);
            if (1 < parts.Length)
            {
                StringBuilder builder = new StringBuilder(sourceText.Length);
                Regex regexRecIndex = new Regex("recindex=['\"]?([0-9]+)['\"]?", RegexOptions.IgnoreCase);
                for (int index = 0; index < parts.Length; index++)
                {
                    string part = parts[index];
                    if (index % 2 == 1)
                    {
                        part = regexRecIndex.Replace(part, match =>
                        {
                            // recindex counts from 1, while item keys count from 0 in the section
                            // order MobiBook assigns, so recindex="3" resolves to key 2.
                            int i = int.Parse(match.Groups[1].Captures[0].Value);
                            MobiItem mobiItem;
                            if (mobiItems.TryGetValue(i - 1, out mobiItem))
                            {
                                mobiItem.Used = true;
                                return "src='" + mobiItem.Name + "'";
                            }
                            // An unknown index leaves readable text inside the tag in place of a
                            // src attribute.
                            return string.Format("Invalid image {0}", i);
                        });
                    }
                    builder.Append(part);
                    if (index == 0 && codec != null)
                    {
                        // The charset meta goes in at character 12 of the output, once the first
                        // text part is there, so that part must be at least 12 characters long.
                        builder.Insert(12, codec);
                    }
                }
                return builder.ToString();
            }
            else
            {
                if (codec != null)
                {
                    // Without any img tag, the same insertion at character 12 is done directly on
                    // the string.
                    sourceText = sourceText.Substring(0, 12) + codec + sourceText.Substring(12);
                }
                return sourceText;
            }
        }
    }
}
