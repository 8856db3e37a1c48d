/*
 * Turns a dictionary book's orthographic index into inflection-aware headword markup, keyed by the
 * text position where each piece belongs. BuildEntryCollection reads the orth meta section and its
 * index sections, and decodes each entry's tag values through MobiIndex.GetTagMap using the table
 * from STagTableEntry.readTagSection. When inflection is enabled, it hands the entry's inflection
 * group list to BuildInflectionSet, which runs ApplyInflectionRule on each rule to derive word
 * forms from the headword. The section indices and text encoding all come from the MobiHeader
 * passed to the constructor, so that header must already be fully parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Scriptorium {
    internal sealed class MobiDictionary {
        /// <summary>
        /// Source of the encoding and IsDictionary; the two index fields below are copied from it
        /// once, at construction.
        /// </summary>
        private MobiHeader mobiHeader;
        private SectionCollection mobiSections;
        /// <summary>
        /// Absolute section index of the orth meta section; -1 means the book has no headword
        /// index.
        /// </summary>
        private int metaOrthIndex;
        /// <summary>
        /// Absolute section index of the inflection meta section; -1 disables inflection even when
        /// headwords exist.
        /// </summary>
        private int metaInflIndex;

        public MobiDictionary(MobiHeader mobiHeader) {
            this.mobiHeader = mobiHeader;
            this.mobiSections = mobiHeader.mobiSections;
            this.metaOrthIndex = mobiHeader.metaOrthIndex;
            this.metaInflIndex = mobiHeader.metaInflIndex;
        }

        /// <summary>
        /// Returns an empty map for non-dictionaries. Otherwise each key is a text offset (tag 1 of
        /// an entry) and each value is the markup to insert there. Several headwords that share an
        /// offset are concatenated into one string.
        /// </summary>
        internal Dictionary<int, string> BuildEntryCollection() {
            Dictionary<int, string> entryStrings = new Dictionary<int, string>();
            if (!mobiHeader.IsDictionary) return entryStrings;

            // *** Validate Inflection Rules ********************************
            int tagSectionControlByteCount = 0;
            // Stays null when inflection is off; BuildInflectionSet is only called when it has
            // been filled.
            STagTableEntry[] tagSectionTable = null;

            bool useInflection = true;
            ByteSpan inflectionData = new ByteSpan();
            ByteSpan inflectionTags = new ByteSpan();

            if (metaOrthIndex != -1) {
                if (metaInflIndex == -1) {	// no valid value for input-language dictionaries
                    useInflection = false;
                } else {
                    // *** Read Inflection Rules ********************************
                    ByteSpan metaInflectData = mobiSections.LoadSection(metaInflIndex);
                    // The int at offset 24 does two jobs. It must equal 1 for inflection to stay
                    // on, and it sets how far past the data section the names section sits. For
                    // example, a value of 1 puts the rules at metaInflIndex+1 and the names at
                    // metaInflIndex+2.
                    int otherflags = Utilities.UnpackInt(metaInflectData, 24);
                    if (otherflags != 1) {
                        useInflection = false;
                    }
                    inflectionData = mobiSections.LoadSection(metaInflIndex + 1);
                    inflectionTags = mobiSections.LoadSection(metaInflIndex + 1 + otherflags);
                    int indexDataStart = Utilities.UnpackInt(metaInflectData, 4);
                    // The int at offset 4 gives the offset of the TAGX block inside the meta
                    // section.
                    tagSectionTable = STagTableEntry.readTagSection(metaInflectData.Tail(indexDataStart), out tagSectionControlByteCount);
                    // If the inflection table declares tag 0x07, inflection is turned off
                    // entirely.
                    if (HasTag(tagSectionTable, 0x07)) useInflection = false;
                }

                // *** Read main entry headwords ********************************
                ByteSpan metaOrthData = mobiSections.LoadSection(this.metaOrthIndex);
                int mainControlByteCount;
                STagTableEntry[] mainTagTable = STagTableEntry.readTagSection(metaOrthData.Tail(Utilities.UnpackInt(metaOrthData, 4)), out mainControlByteCount);
                // The count of index sections that directly follow the orth meta section.
                int numberMainIndexRecords = Utilities.UnpackInt(metaOrthData, 24);
                // If the table declares tag 2, every headword is treated as wrapping a span. Tag 2
                // is read as the span's length and the entry gets separate opening and closing
                // markup.
                bool hasHeadwordSubentries = HasTag(mainTagTable, 0x02);

                for (int metaOrthIndexCounter = this.metaOrthIndex + 1; metaOrthIndexCounter < this.metaOrthIndex + 1 + numberMainIndexRecords; metaOrthIndexCounter++) {
                    ByteSpan data = mobiSections.LoadSection(metaOrthIndexCounter);
                    int indexDataStart = Utilities.UnpackInt(data, 20);
                    int numberMainEntries = Utilities.UnpackInt(data, 24);
                    // The check uses long arithmetic so that huge counts cannot overflow. It
                    // requires the 4-byte prefix and the table of 2-byte entry offsets at
                    // indexDataStart to fit inside the section.
                    if (indexDataStart < 0 || numberMainEntries < 0 || indexDataStart + 4L + 2L * numberMainEntries > data.Length) {
                        throw new InvalidDataException();
                    }
                    // One extra slot holds a sentinel, so that the last entry's end can be read as
                    // offsets[i+1] like every other entry's.
                    int[] indexEntryOffsets = new int[numberMainEntries + 1];
                    for (int i = 0; i < numberMainEntries; i++) {
                        indexEntryOffsets[i] = Utilities.UnpackShort(data, indexDataStart + 4 + (2 * i));
                    }
                    // Entries sit before the offset table, so the table's own start marks the end
                    // of the last entry.
                    indexEntryOffsets[numberMainEntries] = indexDataStart;

                    for (int i = 0; i < numberMainEntries; i++) {
                        int inforeStart = indexEntryOffsets[i];
                        int inforeEnd = indexEntryOffsets[i + 1];
                        // Each entry begins with a one-byte label length followed by the label
                        // bytes. The tag control bytes and values follow them, up to the next
                        // entry.
                        int strLength = data[inforeStart];
                        ByteSpan main_label = data.Span(inforeStart + 1, inforeStart + 1 + strLength);
                        Dictionary<int, int[]> tagMap = MobiIndex.GetTagMap(mainControlByteCount, mainTagTable, data, inforeStart + 1 + strLength, inforeEnd);
                        // Entries without tag 1 have no text position and produce nothing.
                        if (tagMap.ContainsKey(1)) {
                            string label = Utilities.UnpackString(mobiHeader.encoding, main_label);
                            string inflectionSet = "";
                            // Tag 0x2A lists the indices of this headword's entries in the
                            // inflection data section.
                            if (useInflection && tagMap.TryGetValue(0x2A, out int[] groupList)) {
                                inflectionSet = this.BuildInflectionSet(main_label, tagSectionControlByteCount, tagSectionTable, inflectionData, inflectionTags, groupList);
                            }
                            int start_pos = tagMap[1][0];
                            if (hasHeadwordSubentries) {
                                // Markup opened at an offset is appended after anything already
                                // stored for that offset, so headwords keep their index order.
                                if (!entryStrings.TryGetValue(start_pos, out string leadingStrings)) {
                                    leadingStrings = "";
                                 }
                                entryStrings[start_pos] = leadingStrings + string.Format(@"<idx:entry scriptable=""yes""><idx:orth value=""{0}"">{1}</idx:orth>", label, inflectionSet);

                                // The end offset is the start plus the length from tag 2. For
                                // example, start 1000 and length 250 put the close at 1250.
                                int endPos = start_pos + tagMap[2][0];
                                if (!entryStrings.TryGetValue(endPos, out string trailingStrings)) {
                                    trailingStrings = "";
                                }
                                // The closing tag is prepended, so it closes this entry before any
                                // entry that opens at the same offset.
                                entryStrings[endPos] = @"</idx:entry>" + trailingStrings;
                            } else {
                                // Without tag 2, the whole entry opens and closes at its start
                                // position.
                                string text = string.Format("<idx:entry>\n<idx:orth value=\"{0}\">\n{1}</idx:orth></idx:entry>\n", label, inflectionSet);
                                if (!entryStrings.TryGetValue(start_pos, out string entryString)) {
                                    entryString = "";
                                }
                                entryStrings[start_pos] = entryString + text;
                            }
                        }
                    }

                }

            }
            return entryStrings;
        }

        /// <summary>
        /// Linear scan over the tag table; returns false for an empty table.
        /// </summary>
        private bool HasTag(STagTableEntry[] tagTable, int tag) {
            foreach (STagTableEntry entry in tagTable) {
                if (entry.tag == tag) return true;
            }
            return false;
        }

        /// <summary>
        /// For each group index j, it finds j's entry through the offset table of the inflection
        /// data section. The entry's tag 0x05 values are offsets into the names section and its tag
        /// 0x1A values are rule entry indices, paired by position. If any group lacks either tag,
        /// or has fewer rules than names, the whole result becomes "" and forms built for earlier
        /// groups are lost.
        /// </summary>
        private string BuildInflectionSet(ByteSpan mainEntry, int controlByteCount, STagTableEntry[] tagTable, ByteSpan data, ByteSpan inflectionNames, int[] groupList) {
            var output = new StringBuilder();
            int indexDataStart = Utilities.UnpackInt(data, 20);
            int numberOfIndexEntries = Utilities.UnpackInt(data, 24);

            foreach (int j in groupList) {
                int offset = Utilities.UnpackShort(data, indexDataStart + 4 + (2 * j));
                int endOffset = -1;
                // The last entry has no successor, so endOffset stays -1, which tells GetTagMap
                // there is no end position.
                if (j + 1 < numberOfIndexEntries) {
                    endOffset = Utilities.UnpackShort(data, indexDataStart + 4 + (2 * (j + 1)));
                }
                // Tag decoding starts one byte into the entry.
                Dictionary<int, int[]> tagMap = MobiIndex.GetTagMap(controlByteCount, tagTable, data, offset + 1, endOffset);

                if (!tagMap.TryGetValue(0x05, out int[] inflNameList) || !tagMap.TryGetValue(0x1A, out int[] inflRuleList)) { // fail on invalid data
                    return "";
                }
                if (inflRuleList.Length < inflNameList.Length) {
                    return "";
                }

                output.Append(@"<idx:infl>");
                for (int i = 0; i < inflNameList.Length; i++) {
                    int bufferOffset = inflNameList[i];
                    // A name is a variable-width length followed by that many bytes. The length is
                    // read first, and it moves bufferOffset to the start of the name.
                    int bufferEntryLength = MobiIndex.GetVariableWidthValue(inflectionNames, ref bufferOffset);
                    ByteSpan prefix = inflectionNames.Span(bufferOffset, bufferOffset + bufferEntryLength);

                    // A rule is found by its entry index through the same offset table, and its
                    // first byte is its length.
                    bufferOffset = Utilities.UnpackShort(data, indexDataStart + 4 + (2 * inflRuleList[i]));
                    bufferEntryLength = data[bufferOffset++];

                    ByteSpan final_string = new ByteSpan(ApplyInflectionRule(mainEntry, data, bufferOffset, bufferOffset + bufferEntryLength));
                    // A form whose derived string is empty is skipped; the name is written only
                    // with a form.
                    if (final_string.Length != 0) {
                         output.AppendFormat(@"  <idx:iform name=""{0}"" value=""{1}""/>", Utilities.UnpackString(mobiHeader.encoding, prefix), Utilities.UnpackString(mobiHeader.encoding, final_string));
                    }
                }
                output.Append(@"</idx:infl>");
            }
            return output.ToString();
        }

        /// <summary>
        /// Runs rule bytes as a small edit program on a copy of the headword, using a cursor and a
        /// mode. The result is null when a step cannot apply. Bytes 1 and 4 place the cursor at the
        /// word start unless the mode is already 1 or 4. Bytes 2 and 3 place it at the end unless
        /// the mode is already 2 or 3. Bytes 0x0A–0x13 move it left by 0–9. Larger bytes are
        /// literals acted on by the current mode. For example, "cat" with [0x02,'s'] gives "cats",
        /// and "cat" with [0x03,'t'] gives "ca".
        /// </summary>
        private byte[] ApplyInflectionRule(ByteSpan mainEntry, ByteSpan inflectionRule, int start, int end) {
            int lastAction = -1;
            List<byte> rule = new List<byte>(mainEntry);
            int index = rule.Count;
            for (int i = start; i < end; i++) {
                byte currentByte = inflectionRule[i];
                
                // A strip byte enters mode 2 at the word end, unless a backward mode is already
                // active, in which case it keeps moving left from the current cursor. For example,
                // 0x0C moves it left by 2.
                if (0x0A <= currentByte && currentByte <= 0x13) {
                    int stripCount = currentByte - 10;
                    if (lastAction != 2 && lastAction != 3) {
                        lastAction = 2;
                        index = rule.Count;
                    }
                    index -= stripCount;
                } else if (0x13 < currentByte) {
                    // A literal before any mode byte, or a cursor pushed outside the word by strip
                    // counts, fails the whole rule.
                    if (lastAction == -1) return null;
                    if (index < 0 || index > rule.Count) return null;
                    if (lastAction == 1) {
                        rule.Insert(index, currentByte);
                        index++;
                    } else if (lastAction == 2) {
                        rule.Insert(index, currentByte);
                    } else if (lastAction == 3) {
                        index -= 1;
                        if (index < 0 || rule[index] != currentByte) return null;
                        rule.RemoveAt(index);
                    } else if (lastAction == 4) {
                        if (index >= rule.Count || rule[index] != currentByte) return null;
                        rule.RemoveAt(index);
                    } else return null;
                }

                else if (currentByte == 1) { //START
                    if (lastAction != 1 && lastAction != 4) index = 0; //b_start
                    lastAction = currentByte;
                } else if (currentByte == 2) { //MOVE
                    if (lastAction != 2 && lastAction != 3) index = rule.Count; //b_move
                    lastAction = currentByte;
                } else if (currentByte == 3) { //SAVE
                    if (lastAction != 2 && lastAction != 3) index = rule.Count; //b_save
                    lastAction = currentByte;
                } else if (currentByte == 4) { //REPEAT
                    if (lastAction != 1 && lastAction != 4) index = 0; //b_repeat
                    lastAction = currentByte;
                } else return null;
            }
            return rule.ToArray();
        }
    }
}
