/*
 * Reads the first record of a PalmDOC or MOBI book and exposes what later stages need. The
 * constructor checks the format, picks the decompressor from the compression code, and reads
 * encoding, title and EXTH placement. It also reads the index section numbers, rebasing each by
 * firstSectionIndex, with -1 meaning absent. PalmDOC files stop after the compression step and
 * keep the defaults. GetRawML strips trailing entries from each text record and inflates them all
 * into one buffer. BuildMetadata turns EXTH records plus derived values into lists keyed by tag.
 * Both depend on fields the constructor sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Scriptorium {
    /// <summary>
    /// Every section index it stores is absolute, and every later read is made against the same
    /// SectionCollection.
    /// </summary>
    class MobiHeader {
        public SectionCollection mobiSections;
        /// <summary>
        /// The section that holds this header; the text records follow it directly.
        /// </summary>
        public int firstSectionIndex;
        public ByteSpan header;
        /// <summary>
        /// The number of text records, read from offset 8.
        /// </summary>
        public int records;
        /// <summary>
        /// The MOBI header length, counted from offset 0x10. For PalmDOC it is the record length
        /// minus 16, so 0x10 + length always marks the end of the header.
        /// </summary>
        public int length;
        public int type;
        public int codepage;
        public uint uniqueId;
        public int version;
        public string codec;
        public string title;
        public bool hasExth;
        public ByteSpan mlstart;
        public IInflator inflator;
        /// <summary>
        /// Read from offset 0xC; IsEncrypted reports any nonzero value.
        /// </summary>
        public int crypto_type;
            
        public int ncxidx;
        public int metaOrthIndex;
        public int metaInflIndex;
        public int skelidx;
        public int dividx;
        public int othidx;
        public int fdst;
        public int fdstcnt;

        public System.Text.Encoding encoding;

        private bool palm;
        private int exth_offset;
        private int exth_length;
        private ByteSpan exth;

        public int firstResourceSectionIndex;
        public int firstNonTextSectionIndex;
        public Dictionary<MobiTag, List<string>> metadata;
        public int compression;

        public MobiHeader(SectionCollection sections, int sectionIndex) {
            mobiSections = sections;
            firstSectionIndex = sectionIndex;
            header = mobiSections.LoadSection(firstSectionIndex);

            // The "MOBI" magic at bytes 0x10–0x13 marks a MOBI header. Without it, only a database
            // identified as "TEXtREAd" is accepted, as plain PalmDOC. Anything else throws.
            if (header.Length > 20 && header.Span(0x10, 0x14) == "MOBI") {
                palm = false;
            } else if (mobiSections.ident == "TEXtREAd") {
                palm = true;
            } else throw new InvalidDataException();

            records = Utilities.UnpackShort(header, 8);
            title = Utilities.UnpackASCII(mobiSections.palmName);

            // These defaults are what a PalmDOC book keeps, because it returns before the MOBI
            // fields are read.
            length = header.Length - 0x10;
            type = 0x3;
            codepage = 1252;
            codec = "ascii";
            uniqueId = 0;
            version = 0;
            hasExth = false;

            exth = new ByteSpan();
            exth_offset = length + 0x10;
            exth_length = 0;

            crypto_type = 0;
            // With no MOBI header to say otherwise, resources are assumed to start right after the
            // header and its text records.
            firstNonTextSectionIndex = firstSectionIndex + records + 1;
            firstResourceSectionIndex = firstSectionIndex + records + 1;

            ncxidx = -1;
            metaOrthIndex = -1;
            metaInflIndex = -1;
            skelidx = -1;
            dividx = -1;
            othidx = -1;
            fdst = -1;

            // The first four bytes of the first text record as stored; IsPrintReplica compares
            // them with "%MOP".
            mlstart = mobiSections.LoadSection(firstSectionIndex + 1).Head(4);

            encoding = Encoding.UTF8;
            codec = "utf-8";

            // Code 1 means no compression and code 2 means PalmDOC. Code 17480 needs HUFF/CDIC
            // tables: the first section at the offset 0x70 index (made absolute) is the HUFF
            // table, and the next count-1 sections are CDIC tables. Any other code throws.
            compression = Utilities.UnpackShort(header, 0);
            switch (compression) {
                case 1: inflator = new UncompressedInflator(); break;
                case 2: inflator = new PalmdocInflator(); break;
                case 17480:
                    var huffInflator = new HuffcdicInflator();
                    int huff_rec_index = Utilities.UnpackInt(header, 0x70);
                    int huff_rec_count = Utilities.UnpackInt(header, 0x74);
                    huff_rec_index += firstSectionIndex;
                    huffInflator.loadHuff(mobiSections.LoadSection(huff_rec_index));
                    for (int i = 1; i < huff_rec_count; i++) {
                        huffInflator.loadCdic(mobiSections.LoadSection(huff_rec_index + i));
                    }
                    this.inflator = huffInflator;
                    break;
                default: throw new Exception();
            }
            if (palm) return;

            // Past this point the MOBI header is known to exist, so its fields replace the
            // defaults above.
            length = Utilities.UnpackInt(header, 0x14);
            type = Utilities.UnpackInt(header, 0x18);
            codepage = Utilities.UnpackInt(header, 0x1C);
            uniqueId = (uint)Utilities.UnpackInt(header, 0x20);
            version = Utilities.UnpackInt(header, 0x24);

            try {
                // Code page 1252 is the other one MOBI text comes in; it needs the code pages provider.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                // Code page 65000 maps to ASCII, 1252 to Windows-1252, and anything else to UTF-8.
                // Any failure to get an encoding falls back to UTF-8.
                encoding = codepage == 65000 ? Encoding.GetEncoding("ascii") : codepage == 1252 ? Encoding.GetEncoding(1252) : new UTF8Encoding();
                codec = codepage == 65000 ? "ascii" : codepage == 65001 ? "utf-8" : encoding.WebName;
            } catch {
                encoding = Encoding.UTF8;
                codec = "utf-8";
            }

            // The title offset and length are relative to the header record itself, and the
            // decoded title is then unescaped.
            int toff = Utilities.UnpackInt(header, 0x54);
            int tlen = Utilities.UnpackInt(header, 0x58);
            title = Utilities.UnpackString(encoding, header.Span(toff, toff + tlen));
            title = Utilities.UnEscape(title);

            int exth_flags = Utilities.UnpackInt(header, 0x80);
            // Bit 0x40 of the flags at 0x80 signals an EXTH block right after the MOBI header.
            hasExth = (exth_flags & 0x40) != 0;

            exth = new ByteSpan();
            exth_offset = length + 0x10;
            exth_length = 0;
            if (hasExth) {
                exth_length = Utilities.UnpackInt(header, exth_offset + 4);
                // For example, a declared length of 0x15A is rounded up to 0x15C.
                exth_length = (exth_length + 3) & ~3;   // round to next 4 byte boundary
                exth = header.Span(exth_offset, exth_offset + exth_length);
            }

            crypto_type = Utilities.UnpackShort(header, 0xC);
            firstResourceSectionIndex = Utilities.UnpackInt(header, 0x6C);
            firstNonTextSectionIndex = Utilities.UnpackInt(header, 0x50);

            // Non-text and resource indices are stored relative to the header, and -1 is kept as
            // "absent".
            if (firstResourceSectionIndex != -1) firstResourceSectionIndex += firstSectionIndex;
            if (firstNonTextSectionIndex != -1) firstNonTextSectionIndex += firstSectionIndex;

            // Print replica books keep every index field at -1.
            if (this.IsPrintReplica) return;

            // The dictionary index fields are only read for versions below 8.
            if (version < 8) {
                metaOrthIndex = Utilities.UnpackInt(header, 0x28);
                if (metaOrthIndex != -1) metaOrthIndex += firstSectionIndex;
                metaInflIndex = Utilities.UnpackInt(header, 0x2C);
                if (metaInflIndex != -1) metaInflIndex += firstSectionIndex;
            }

            // The fields from 0xF4 onward exist only when the header reaches 0xF8. For example,
            // length 0xE4 ends at 0xF4, so this returns early.
            if (0x10 + length < 0xF8) return;
            ncxidx = Utilities.UnpackInt(header, 0xF4);
            if (ncxidx != -1) ncxidx += firstSectionIndex;

            // This branch applies to a header that is not in section 0, or to version 8. It reads
            // the skeleton, div and other indices and clears both dictionary indices, so
            // IsDictionary becomes false. The FDST index is kept only when its count exceeds 1.
            if (firstSectionIndex != 0 || version == 8) {
                skelidx = Utilities.UnpackInt(header, 0xFC);
                if (skelidx != -1) skelidx += firstSectionIndex;
                dividx = Utilities.UnpackInt(header, 0xF8);
                if (dividx != -1) dividx += firstSectionIndex;
                othidx = Utilities.UnpackInt(header, 0x104);
                if (othidx != -1) othidx += firstSectionIndex;
                metaOrthIndex = -1;
                metaInflIndex = -1;
                fdst = Utilities.UnpackInt(header, 0xC0);
                fdstcnt = Utilities.UnpackInt(header, 0xC4);
                if (fdstcnt <= 1) fdst = -1;
                if (fdst != -1) {
                    fdst += firstSectionIndex;
                }
            }
        }

        public bool IsPrintReplica {
            get { return mlstart == "%MOP"; }
        }

        public bool IsK8 {
            get { return false; }
        }

        public bool IsEncrypted {
            get { return crypto_type != 0; }
        }

        /// <summary>
        /// True only while the orth index survived the constructor.
        /// </summary>
        public bool IsDictionary {
            get { return metaOrthIndex != -1; }
        }

        public int GetNcxIndex() {
            return ncxidx;
        }

        /// <summary>
        /// The language id is the low byte and the sublanguage comes from bits 10–17. For example,
        /// 0x0409 gives language 0x09 and sublanguage 1.
        /// </summary>
        private string GetLanguage(int offset) {
            int langcode = Utilities.UnpackInt(header, offset);
            int langid = langcode & 0xFF;
            int sublangid = (langcode >> 10) & 0xFF;
            return Utilities.GetLanguage(langid, sublangid);
        }

        public string Language {
            // Falls back to "en" when the code has no known mapping.
            get { return GetLanguage(0x5C) ?? "en"; }
        }

        /// <summary>
        /// Input and output languages sit at 0x60 and 0x64 and are only looked up for dictionaries.
        /// </summary>
        public string DictInLanguage() {
            if (IsDictionary) {
                return GetLanguage(0x60);
            }
            return null;
        }

        public string DictOutLanguage() {
            if (IsDictionary) {
                return GetLanguage(0x64);
            }
            return null;
        }

        /// <summary>
        /// Decodes the size stored at the end of the span. A byte with its high bit set restarts
        /// the value, so only the bytes from the last such byte onward count. For example, bytes 00
        /// 00 81 05 give (1&lt;&lt;7)|5 = 133.
        /// </summary>
        private static int GetSizeOfTrailingDataEntry(ByteSpan data) {
            int size = 0;
            foreach (byte b in data.Tail(-sizeof(int))) {
                if ((b & 0x80) != 0) {
                    size = 0;
                }
                size = (size << 7) | (b & 0x7f);
            }
            return size;
        }

        /// <summary>
        /// Each trailer is removed from the end in turn, and its decoded size includes its own size
        /// bytes. For multibyte books, the low two bits of the final byte plus one give the extra
        /// bytes to drop. For example, a final byte of 0x02 drops 3 bytes.
        /// </summary>
        private static ByteSpan TrimTrailingDataEntries(ByteSpan data, int trailers, bool multibyte) {
            for (int i = 0; i < trailers; i++) {
                int size = GetSizeOfTrailingDataEntry(data);
                data = data.Head(-size);
            }
            if (multibyte) {
                int backs = (data[-1] & 0x3) + 1;
                data = data.Head(-backs);
            }
            return data;
        }

        /// <summary>
        /// Trailer flags are read only for BOOKMOBI books with a header length of at least 0xE4 and
        /// a version of at least 5. Bit 0 of the flags at 0xF2 sets multibyte, and each set bit
        /// above it adds a trailer. For example, flags 0b111 give multibyte with 2 trailers.
        /// </summary>
        public ByteSpan GetRawML() {
            bool multibyte = false;
            int trailers = 0;
            if (mobiSections.ident == "BOOKMOBI") {
                int mobi_length = Utilities.UnpackInt(header, 0x14);
                int mobi_version = Utilities.UnpackInt(header, 0x68);
                if (mobi_length >= 0xE4 && mobi_version >= 5) {
                    int extra_flags = Utilities.UnpackShort(header, 0xF2);
                    multibyte = (extra_flags & 0b1) != 0;
                    while (extra_flags > 1) {
                        if ((extra_flags & 0b10) != 0) trailers += 1;
                        extra_flags >>= 1;
                    }
                }
            }

            ByteSpan[] sections = new ByteSpan[records];
            for (int i = 0; i < records; i++) {
                ByteSpan trimmedSection = mobiSections.LoadSection(firstSectionIndex + 1 + i);
                sections[i] = TrimTrailingDataEntries(trimmedSection, trailers, multibyte);
            }

            // Sizes are summed in a first pass so the output is allocated once. The second pass
            // inflates each section in order, with outputLength serving as the running write
            // offset.
            int outputLength = 0;
            foreach(ByteSpan section in sections) {
                outputLength += inflator.GetUnpackedLength(section);
            }
            byte[] textSection = new byte[outputLength];
            outputLength = 0;
            foreach (ByteSpan section in sections) {
                inflator.GetBytes(section, textSection, ref outputLength);
            }
            return new ByteSpan(textSection);
        }

        /// <summary>
        /// EXTH starts at 0x10 + length. Its record count sits at offset 8 and the records begin 12
        /// bytes in. Each record has a type, then a size that counts its own 8-byte header. A zero
        /// size stops the loop. Repeated tags collect their values in order. Numbers are decoded
        /// only at sizes 1, 2 or 4, and other sizes are dropped.
        /// </summary>
        public Dictionary<MobiTag, List<string>> BuildMetadata() {
            metadata = new Dictionary<MobiTag, List<string>>();
            
            if (hasExth) {
                ByteSpan exth = header.Tail(0x10 + length);
                int record_count = Utilities.UnpackInt(exth, 0x8);
                exth = exth.Tail(12);
                int pos = 0;
                for (int i = 0; i < record_count; i++) {
                    int recordType = Utilities.UnpackInt(exth, pos);
                    int recordSize = Utilities.UnpackInt(exth, pos + 0x4);
                    if (recordSize == 0) break;
                    var tag = (MobiTag)recordType;
                    pos += 8;
                    recordSize = Math.Max(0, recordSize - 8);
                    ByteSpan item = exth.Span(pos, pos + recordSize);


                    string value = null;
                    switch (Utilities.GetMobiTagType(tag)) {
                        case MobiTagType.String: value = Utilities.UnpackString(encoding, item); break;
                        case MobiTagType.Hex: value = Utilities.UnpackHex(item); break;
                        case MobiTagType.Number:
                            switch (recordSize) {
                                case 1: value = Utilities.UnpackByte(item, 0).ToString(); break;
                                case 2: value = Utilities.UnpackShort(item, 0).ToString(); break;
                                case 4: value = Utilities.UnpackInt(item, 0).ToString(); break;
                                default: break;
                            }
                            break;
                        default: break;
                    }
                    if (value != null) {
                        if (!metadata.TryGetValue(tag, out List<string> list)) {
                            list = new List<string>();
                            metadata[tag] = list;
                        }
                        list.Add(value);
                    }
                    pos += recordSize;
                }
            }
            // Set manually created tags
            metadata[MobiTag.Language] = new List<string>() { Language };
            metadata[MobiTag.Codec] = new List<string>() { codec };
            metadata[MobiTag.Title] = new List<string>() { title };
            metadata[MobiTag.UniqueID] = new List<string>() { uniqueId.ToString() };
            if (IsDictionary) {
                string metaDictInput = DictInLanguage();
                if (metaDictInput != null) {
                    metadata[MobiTag.DictInLanguage] = new List<string>() { metaDictInput };
                }
                string metaDictOutput = DictOutLanguage();
                if (metaDictOutput != null) {
                    metadata[MobiTag.DictOutLanguage] = new List<string>() { metaDictOutput };
                }
            }
            // Setting default uuid if no uuid present
            if (!metadata.ContainsKey(MobiTag.UniqueID)) {
                metadata[MobiTag.UniqueID] = new List<string>() { Guid.NewGuid().ToString() };
            }
            return metadata;
        }

        internal void ProcessPrintReplica() {
            if (!IsPrintReplica) return;
        }
    }
}
