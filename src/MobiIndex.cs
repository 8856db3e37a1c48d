/*
 * Reads an INDX index. The header section at idx is followed by entry sections and then CTOC
 * string sections. getIndexData returns three things: a map of CTOC strings keyed by position, one
 * record per entry with its label and decoded tags, and the index's encoding code. GetTagMap and
 * GetVariableWidthValue are public and static, and MobiDictionary uses them on its own orth and
 * inflection data. Label text goes through the ORDT table from the header section when one exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace Scriptorium {
    internal class MobiIndex {
        /// <summary>
        /// Each field is a big-endian int read at a fixed offset from 0x04 to 0x34. The two ORDT
        /// arrays are filled only when the header carries an ORDT table.
        /// </summary>
        private struct IndexHeader {
            public int len;
            public int nul1;
            public int type;
            public int gen;
            public int start;
            public int count;
            public int code;
            public int lng;
            public int total;
            public int ordt;
            public int ligt;
            public int nligt;
            public int nctoc;
            public byte[] ordt1;
            public char[] ordt2;
        }

        /// <summary>
        /// BytesCount is nonzero when the values must be read up to a byte length; otherwise
        /// ValuesCount fixes how many are read.
        /// </summary>
        private struct ValuesRecord {
            public byte Tag;
            public int BytesCount;
            public int ValuesCount;
        }

        private SectionCollection mobiSections;
        private bool DEBUG;

        public MobiIndex(SectionCollection mobiSections, bool DEBUG = false) {
            this.mobiSections = mobiSections;
            this.DEBUG = DEBUG;
        }

        /// <summary>
        /// An idx of -1 returns empty collections with encoding 65000.
        /// </summary>
        public Tuple<Dictionary<int, ByteSpan>, List<SOutTableRecord>, int> getIndexData(int idx, string label = "Unknown") {
            var positionMap = new Dictionary<int, ByteSpan>();
            var records = new List<SOutTableRecord>();
            int encoding = 65000;

            if (idx != -1) {
                ByteSpan header = mobiSections.LoadSection(idx);
                IndexHeader indexHeader = ParseINDXHeader(header);


                // *** Read Index Table First *******************************
                encoding = indexHeader.code;
                int numindx = indexHeader.count;
                int textLength = 0;
                // CTOC sections follow the header section and its count entry sections.
                int index = idx + numindx + 1;
                for (int i = 0; i < indexHeader.nctoc; i++) {
                    var section = mobiSections.LoadSection(index + i);
                    var ctoc = ReadCTOC(section);
                    foreach (var tag in ctoc.Keys) {
                        // Each later CTOC section adds 0x10000 to its offsets, so keys stay unique
                        // across sections. For example, offset 5 in the second section becomes
                        // 0x10005.
                        positionMap[tag + textLength] = ctoc[tag];
                    }
                    textLength += 0x10000;
                }
                int control_byte_count;
                int lenTag = indexHeader.len;
                // The TAGX block sits at the header length, inside the first section only, and one
                // table serves every entry section.
                STagTableEntry[] tagSectionTable = STagTableEntry.readTagSection(header.Tail(lenTag), out control_byte_count);

                // Skip first section, which is just a table of contents
                for (int record_number = idx + 1; record_number < idx + 1 + numindx; record_number++) {
                    header = mobiSections.LoadSection(record_number);

                    IndexHeader tindx = ParseINDXHeader(header);

                    // parse INDX header
                    int start = tindx.start;
                    int count = tindx.count;
                    // The check uses long arithmetic, so a corrupt start or count throws instead
                    // of overflowing.
                    if (start < 0 || count < 0 || start + 4L + 2L * count > header.Length) {
                        throw new InvalidDataException();
                    }

                    // parse the index entry offsets
                    int[] indexEntryOffsets = new int[count + 1];
                    for (int i = 0; i < count; i++) {
                        indexEntryOffsets[i] = Utilities.UnpackShort(header, start + 4 + (2 * i));
                    }
                    // Entries precede the offset table, so its start is used as the end of the
                    // last entry.
                    indexEntryOffsets[count] = start;

                    // transform each main tag record offset into a text label
                    for (int i = 0; i < count; i++) {
                        int offStart = indexEntryOffsets[i];
                        int offEnd = indexEntryOffsets[i + 1];
                        int strLength = header[offStart];

                        ByteSpan header_label = header.Span(offStart + 1, offStart + 1 + strLength);
                        string text;
                        // With an ORDT table, each label byte indexes ordt2 to get a character;
                        // otherwise the label is read as ASCII.
                        if (indexHeader.ordt2 != null) {
                            char[] chars = new char[strLength];
                            for (int j = 0; j < strLength; j++) {
                                chars[j] = indexHeader.ordt2[header_label[j]];
                            }
                            text = new string(chars);
                        } else {
                            text = Utilities.UnpackASCII(header_label);
                        }

                        Dictionary<int, int[]> tags = GetTagMap(control_byte_count, tagSectionTable, header, offStart + 1 + strLength, offEnd);

                        SOutTableRecord output = new SOutTableRecord{
                            text = text, 
                            tagMap = tags
                        };
                        records.Add(output);
                    }
                }
            }
            return new Tuple<Dictionary<int, ByteSpan>, List<SOutTableRecord>, int>(positionMap, records, encoding);
        }

        /// <summary>
        /// ORDT tables are read when the code is 65002, the flag at 0xA4 is nonzero, or the length
        /// at 0xA8 is positive. Both table offsets point at a 4-byte prefix, which is skipped.
        /// ordt1 holds bytes and ordt2 holds 2-byte characters.
        /// </summary>
        private IndexHeader ParseINDXHeader(ByteSpan data) {
            IndexHeader output = new IndexHeader{
                len = Utilities.UnpackInt(data, 0x04),
                nul1 = Utilities.UnpackInt(data, 0x08),
                type = Utilities.UnpackInt(data, 0x0C),
                gen = Utilities.UnpackInt(data, 0x10),
                start = Utilities.UnpackInt(data, 0x14),
                count = Utilities.UnpackInt(data, 0x18),
                code = Utilities.UnpackInt(data, 0x1C),
                lng = Utilities.UnpackInt(data, 0x20),
                total = Utilities.UnpackInt(data, 0x24),
                ordt = Utilities.UnpackInt(data, 0x28),
                ligt = Utilities.UnpackInt(data, 0x2C),
                nligt = Utilities.UnpackInt(data, 0x30),
                nctoc = Utilities.UnpackInt(data, 0x34),
                ordt1 = null,
                ordt2 = null
            };

            int ordt_flag_0 = Utilities.UnpackInt(data, 0xA4);
            int tolen = Utilities.UnpackInt(data, 0xA8);
            int ordt1 = Utilities.UnpackInt(data, 0xAC);
            int ordt2 = Utilities.UnpackInt(data, 0xB0);
            int ordt_type = Utilities.UnpackInt(data, 0xB4);

            if (output.code == 65002 || ordt_flag_0 != 0 || tolen > 0) {
                // A negative length, or tables that would run past the section, throw before any
                // array is filled.
                if (tolen < 0 || (tolen > 0 && (ordt1 < 0 || ordt2 < 0 || ordt1 + 4L + tolen > data.Length || ordt2 + 4L + 2L * tolen > data.Length))) {
                    throw new InvalidDataException();
                }
                output.ordt1 = new byte[tolen];
                output.ordt2 = new char[tolen];

                // parse the ordt tables
                for (int j = 0; j < tolen; j++) {
                    output.ordt1[j] = data[ordt1 + 4 + j];
                    output.ordt2[j] = (char)Utilities.UnpackShort(data, ordt2 + 4 + (2 * j));
                }
            }
            return output;
        }

        /// <summary>
        /// Strings are stored back to back, each as a variable-width length followed by that many
        /// bytes. A zero byte or the section end stops the scan. Each string is keyed by the offset
        /// of its length prefix.
        /// </summary>
        private Dictionary<int, ByteSpan> ReadCTOC(ByteSpan txtdata) {
            Dictionary<int, ByteSpan> output = new Dictionary<int, ByteSpan>();
            int pos = 0;
            while (pos < txtdata.Length) {
                if (txtdata[pos] == 0) {
                    break;
                }
                ByteSpan text;

                int start_pos = pos;
                int textLength = GetVariableWidthValue(txtdata, ref pos);
                text = txtdata.Span(pos, pos + textLength);
                pos += textLength;
                output[start_pos] = text;
            }
            return output;
        }

        /// <summary>
        /// Values are big-endian groups of 7 bits, and the byte with its high bit set is the last
        /// one. For example, 01 85 gives (1&lt;&lt;7)|5 = 133 and advances the offset by 2.
        /// </summary>
        public static int GetVariableWidthValue(ByteSpan data, ref int offset) {
            int output = 0;
            byte v;
            do {
                v = data[offset++];
                output = (output << 7) | (v & 0x7F);
            } while ((v & 0x80) == 0);
            return output;
        }

        /// <summary>
        /// Control bytes start at startPos and values start after controlByteCount of them. An
        /// endFlag entry moves on to the next control byte. For each tag, a zero masked value means
        /// absent. A full multi-bit mask means a byte-length prefix follows. A full single-bit mask
        /// means valuesPerEntry values. A partial mask is shifted down and multiplied: mask 0x0C
        /// with control 0x08 gives 2 × valuesPerEntry.
        /// </summary>
        public static Dictionary<int, int[]> GetTagMap(int controlByteCount, STagTableEntry[] tagTable, ByteSpan entryData, int startPos, int endPos) {
            Dictionary<int, int[]> output = new Dictionary<int, int[]>();
            int tagCounter = 0;
            int dataStart = startPos + controlByteCount;
            var toBeProcessed = new List<ValuesRecord>(tagTable.Length);
            foreach (STagTableEntry entry in tagTable) {
                // endFlag == 1
                if (entry.endFlag == 1) {
                    tagCounter++;
                    continue;
                }
                int tagValues = entry.mask;
                byte currentTagValue = (byte)(entryData[startPos + tagCounter] & tagValues);
                
                if (currentTagValue == 0) continue;


                if (currentTagValue == tagValues) {
                    if (Utilities.GetBitCount(tagValues) > 1) {
                        // If all the bits in the mask are set, we cannot
                        // determine the number of values yet. We will have to
                        // read the values in sequence at length, so we store
                        // the number of bytes of data to read.

                        int bytesCount = GetVariableWidthValue(entryData, ref dataStart);
                        toBeProcessed.Add(new ValuesRecord {
                            Tag = entry.tag, 
                            BytesCount = bytesCount
                        });
                        continue;
                    }
                    // Only 1 bit set in mask, we can determine the number of values here.
                    toBeProcessed.Add(new ValuesRecord {
                        Tag = entry.tag,
                        ValuesCount = entry.valuesPerEntry
                    });
                    continue;
                }
                // Shift bits to the right until reaching the lowest bit of the mask.
                while ((tagValues & 1) == 0) {
                    tagValues >>= 1;
                    currentTagValue >>= 1;
                }
                toBeProcessed.Add(new ValuesRecord {
                    Tag = entry.tag,
                    ValuesCount = currentTagValue * entry.valuesPerEntry
                });
            }

            // Parse data
            foreach (ValuesRecord item in toBeProcessed) {
                // Values follow all the control bytes in table order, so they are read only after
                // every tag has been classified. A tag that appears twice keeps the later values.
                output[item.Tag] = item.BytesCount != 0 ?
                    ReadValuesByLength(entryData, ref dataStart, item.BytesCount) :
                    ReadValuesByCount(entryData, ref dataStart, item.ValuesCount);
            }
            if (endPos != -1 && dataStart != endPos) {
                for (int offset = dataStart; offset < endPos; offset++) {
                    if (entryData[offset] != 0) {
                        break;
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Reads values until dataStart reaches the original position plus valueBytes.
        /// </summary>
        private static int[] ReadValuesByLength(ByteSpan entryData, ref int dataStart, int valueBytes) {
            var output = new List<int>();
            int end = dataStart + valueBytes;
            while (dataStart < end) {
                int value = GetVariableWidthValue(entryData, ref dataStart);
                output.Add(value);
            }
            return output.ToArray();
        }

        /// <summary>
        /// Reads exactly valueCount values, each of variable width.
        /// </summary>
        private static int[] ReadValuesByCount(ByteSpan entryData, ref int dataStart, int valueCount) {
            int[] output = new int[valueCount];
            for (int otpos = 0; otpos < valueCount; otpos++) {
                int value = GetVariableWidthValue(entryData, ref dataStart);
                output[otpos] = value;
            }
            return output;
        }
    }
}
