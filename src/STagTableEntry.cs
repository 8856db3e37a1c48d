/*
 * Parses the TAGX table that GetTagMap uses to decode index entries. Each 4-byte entry gives a
 * tag, its values per entry, a bit mask within the current control byte, and an end flag that
 * moves on to the next control byte.
 */
using System;
using System.IO;

namespace Scriptorium {
    internal struct STagTableEntry {
        /// <summary>
        /// A shared empty array returned when a block is not TAGX.
        /// </summary>
        static STagTableEntry[] emptyTagRecord = new STagTableEntry[0];
        public byte tag;
        public byte valuesPerEntry;
        public byte mask;
        public byte endFlag;

        /// <summary>
        /// The int at offset 4 is the block length including the 12-byte header, so a value of 28
        /// gives (28-12)/4 = 4 entries. Without the "TAGX" magic, it returns the empty table with
        /// zero control bytes.
        /// </summary>
        public static STagTableEntry[] readTagSection(ByteSpan data, out int controlByteCount) {
            if (data.Span(0x00, 0x04) == "TAGX") {
                int firstEntryOffset = Utilities.UnpackInt(data, 0x04);
                controlByteCount = Utilities.UnpackInt(data, 0x08);
                data = data.Tail(12);

                int tagCount = (firstEntryOffset - 12) / 4;
                if (tagCount < 0 || 4L * tagCount > data.Length) {
                    throw new InvalidDataException();
                }
                var tagRecord = new STagTableEntry[tagCount];
                for (int i = 0; i < tagCount; i++) {
                    int offset = i * 4;
                    tagRecord[i] = new STagTableEntry {
                        tag = data[offset],
                        valuesPerEntry = data[offset + 1],
                        mask = data[offset + 2],
                        endFlag = data[offset + 3]
                    };
                }
                return tagRecord;
            }
            controlByteCount = 0;
            return emptyTagRecord;
        }
    }
}
