/*
 * Three decoders for book text records behind IInflator: a pass-through copy, PalmDOC byte-level
 * compression, and HUFF/CDIC Huffman coding over a phrase dictionary. Each one first reports how
 * many bytes a record expands to, so a caller can size the output buffer. It then writes the bytes
 * into that buffer from a given index and advances the index past them. HuffcdicInflator needs
 * loadHuff and then one or more loadCdic calls before decoding. It also keeps state between
 * records: phrases that decode to further codes are expanded on first use and cached as plain
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Scriptorium
{
    class UncompressedInflator: IInflator
    {
        int IInflator.GetUnpackedLength(ByteSpan byteSpan)
        {
            return byteSpan.Length;
        }

        void IInflator.GetBytes(ByteSpan byteSpan, byte[] buffer, ref int index)
        {
            // Copies the span unchanged; index ends just past it.
            for (int i = 0; i < byteSpan.Length; i++) buffer[index++] = byteSpan[i];
        }
    }

    class PalmdocInflator: IInflator
    {
        /// <summary>
        /// Mirrors GetBytes without writing. A byte from 1 to 8 starts a literal run of that many
        /// following bytes, and 0 or 9 to 127 is a single literal. A byte of 192 and up gives a
        /// space plus one byte, and 128 to 191 starts a two-byte back-reference worth 3 to 10
        /// bytes. A back-reference byte with no second byte after it is ignored.
        /// </summary>
        public int GetUnpackedLength(ByteSpan i)
        {
            int l = 0;
            int j = 0;
            while (j < i.Length)
            {
                byte c = i[j++];
                if (1 <= c && c <= 8)
                {
                    l += c;
                    j += c;
                }
                else if (c < 128)
                {
                    l += 1;
                }
                else if (192 <= c)
                {
                    l += 2;
                }
                else if (j < i.Length)
                {
                    int m = c << 8 | i[j++];
                    l += (m & 7) + 3;
                }
            }
            return l;
        }

        /*
            Decompresses PalmDOC data into the output buffer, starting at index.
        */
        public void GetBytes(ByteSpan i, byte[] o, ref int index)
        {
            int j = 0;
            while (j < i.Length)
            {
                byte c = i[j++];
                if (1 <= c && c <= 8)
                {
                    // A literal run longer than the remaining input throws InvalidDataException.
                    if (i.Length - j < c) throw new System.IO.InvalidDataException();
                    while (0 != c--) o[index++] = i[j++];
                }
                else if (c < 128)
                {
                    o[index++] = c;
                }
                else if (192 <= c)
                {
                    // 0xC1 gives a space followed by 0x41, with the top bit cleared by the XOR.
                    o[index++] = 0x20;
                    o[index++] = (byte)(c ^ 0x80);
                }
                else if (j < i.Length)
                {
                    // The low 3 bits give the length minus 3, and the 11 bits above them give the
                    // distance back. For example, 0x80 0x4A gives v 0x804A, jump 9 and z 5, so 5
                    // bytes are copied from 9 bytes back.
                    int v = c << 8 | i[j++];
                    int jump = (v >> 3) & 0x7FF;
                    int z = (v & 7) + 3;
                    // A distance reaching before the start of the buffer, or a copy running past
                    // its end, throws InvalidDataException.
                    if (index < jump || o.Length - index < z) throw new System.IO.InvalidDataException();
                    // Byte-by-byte copying lets the source overlap the output, so jump 1 with z 4
                    // writes the previous byte four times.
                    while (z-- != 0)
                    {
                        o[index] = o[index - jump];
                        index++;
                    }
                }
            }
        }
    }

    /*
        Decompresses HUFF / CDIC encoded text.
    */
    class HuffcdicInflator: IInflator
    {
        /// <summary>
        /// First-level table keyed by the top 8 bits of a code.
        /// </summary>
        private Rec[] dic1 = new Rec[256];
        /// <summary>
        /// Per code length 0 to 32, the lowest and highest codes, left-aligned to 32 bits, with the
        /// low bits of maxcode filled with ones.
        /// </summary>
        private long[] mincode = new long[33];
        private long[] maxcode = new long[33];
        /// <summary>
        /// Phrases in CDIC order across all loadCdic calls; a decoded code is an index into this
        /// list.
        /// </summary>
        private List<Slice> dictionary = new List<Slice>();

        public void loadHuff(ByteSpan huff)
        {
            // Throws if the first 8 bytes differ from the expected header. The offsets at 8 and 12
            // locate the first-level table and the min/max pairs.
            if (huff.Head(8) != "HUFF\0\0\0\x18") throw new System.Exception();

            int off1 = Utilities.UnpackInt(huff, 8);
            int off2 = Utilities.UnpackInt(huff, 12);
            for (int index = 0; index < 256; index++)
            {
                dic1[index] = new Rec(Utilities.UnpackInt(huff, off1 + 4 * index));
            }
            long mincodeVal = 0;
            long maxcodeVal = 0;
            // Each pass stores the pair read in the previous pass, so slot 0 is built from zeros
            // and slot k from the (k-1)th pair. With index 3 and a min value of 5, mincode[3] is 5
            // << 29.
            for (int index = 0; index < 33; index++)
            {
                mincode[index] = mincodeVal << (32 - index);
                maxcode[index] = ((maxcodeVal + 1) << (32 - index)) - 1;
                mincodeVal = Utilities.UnpackInt(huff, off2 + 8 * index);
                maxcodeVal = Utilities.UnpackInt(huff, off2 + 8 * index + 4);
            }
        }
        internal void loadCdic(ByteSpan cdic)
        {
            if (cdic.Head(8) != "CDIC\0\0\0\x10") throw new System.Exception();

            int phrases = Utilities.UnpackInt(cdic, 8);
            int bits = Utilities.UnpackInt(cdic, 12);
            // Each CDIC record holds up to 1 << bits phrases. The count taken is capped by how
            // many of the total are still missing, so consecutive records append in order.
            int index = Math.Min(1 << bits, phrases - dictionary.Count);
            for (int i = 0; i < index; i++)
            {
                // Each phrase is found through a 2-byte offset table at 16 and starts with a
                // 2-byte length. In that length, the top bit marks a leaf of plain bytes and the
                // low 15 bits give the byte count. The slice shares cdic's array.
                int offset = Utilities.UnpackShort(cdic, 16 + 2 * i);
                int blen = Utilities.UnpackShort(cdic, 16 + offset);
                var slice = cdic.Span(16 + offset + 2, 16 + offset + 2 + (blen & 0x7FFF));
                Slice s = new Slice { span = slice, leaf = (blen & 0x8000) != 0 };
                dictionary.Add(s);
            }
        }

        /*
            Decodes the passed in data and writes the unpacked bytes into buffer, starting at index.
            Dictionary entries that are not leaves are unpacked on first use and cached.
        */
        public void GetBytes(ByteSpan data, byte[] buffer, ref int index)
        {
            // bitsLeft counts input bits not yet consumed; decoding stops once a code would
            // overrun it, so trailing padding is dropped.
            int bitsLeft = data.Length * 8;
            int pos = 0;
            ulong x = 0;

            int n = 0;
            while (true)
            {
                // x holds the 8 bytes loaded at pos - 4, and the current code starts 32 - n bits
                // into them. Reloading 4 bytes further on keeps n in 1..32: for example, n of -3
                // becomes 29, which is bit 35 of the input.
                if (n <= 0)
                {
                    x = GetNext8Bytes(data, pos);
                    pos += 4;
                    n += 32;
                }
                // The uint cast keeps the 32 bits starting at the current code.
                uint code = (uint)(x >> n);

                var dcode = dic1[code >> 24];

                int l = dcode.codelen;
                long maxcode = dcode.maxcode;

                // A term entry already knows the length. Otherwise the length grows from the
                // table's value until the code is no smaller than mincode for that length.
                if (!dcode.term)
                {
                    while (code < mincode[l]) l++;
                    maxcode = this.maxcode[l];
                }

                n -= l;
                bitsLeft -= l;

                if (bitsLeft < 0) break;

                // Codes of one length count down from maxcode. With l 3 and maxcode 0xBFFFFFFF,
                // code 0xA0000000 gives index 0 and 0x80000000 gives index 1.
                int r = (int)((maxcode - code) >> (32 - l));
                Slice s = dictionary[r];

                // A non-leaf phrase is itself HUFF/CDIC data, so it is decoded once with this
                // inflator and stored back as a leaf.
                if (!s.leaf)
                {
                    byte[] sbuffer = new byte[GetUnpackedLength(s.span)];
                    int offset = 0;
                    GetBytes(s.span, sbuffer, ref offset);
                    s = new Slice { span = new ByteSpan(sbuffer), leaf = true };
                    dictionary[r] = s;
                }

                for (int j = 0; j < s.span.Length; j++) buffer[index++] = s.span[j];
            }
        }

        /*
            Reads up to 8 bytes from index on, big-endian, into one ulong.
        */
        private ulong GetNext8Bytes(ByteSpan data, int index)
        {
            ulong x = 0;
            // Bytes missing past the end read as zero; a count above 8 falls to default and reads
            // only the first 8.
            switch (data.Length - index)
            {
                case 8:
                default:
                    x |= data[index + 7]; goto case 7;
                case 7:
                    x |= (ulong)data[index + 6] << 8; goto case 6;
                case 6:
                    x |= (ulong)data[index + 5] << 16; goto case 5;
                case 5:
                    x |= (ulong)data[index + 4] << 24; goto case 4;
                case 4:
                    x |= (ulong)data[index + 3] << 32; goto case 3;
                case 3:
                    x |= (ulong)data[index + 2] << 40; goto case 2;
                case 2:
                    x |= (ulong)data[index + 1] << 48; goto case 1;
                case 1:
                    x |= (ulong)data[index] << 56; goto case 0;
                case 0:
                    break;
            }
            return x;
        }

        /*
            Returns the length of the data after decompression.
        */
        public int GetUnpackedLength(ByteSpan data)
        {
            int l = 0;
            int nbitsLeft = data.Length * 8;
            int pos = 0;
            ulong x = 0;

            int n = 0;
            while (true)
            {
                if (n <= 0)
                {
                    x = GetNext8Bytes(data, pos);
                    pos += 4;
                    n += 32;
                }
                uint code = (uint)(x >> n);

                var dcode = dic1[code >> 24];

                int l1 = dcode.codelen;
                long maxcode = dcode.maxcode;

                if (!dcode.term)
                {
                    while (code < mincode[l1]) l1++;
                    maxcode = this.maxcode[l1];
                }

                n -= l1;
                nbitsLeft -= l1;

                if (nbitsLeft < 0) break;

                int r = (int)((maxcode - code) >> (32 - l1));
                Slice s = dictionary[r];

                // Expanding here also fills the cache, so a following GetBytes for the same record
                // finds these phrases already as leaves.
                if (!s.leaf)
                {
                    byte[] sbuffer = new byte[GetUnpackedLength(s.span)];
                    int index = 0;
                    GetBytes(s.span, sbuffer, ref index);
                    s = new Slice { span = new ByteSpan(sbuffer), leaf = true };
                    dictionary[r] = s;
                }

                l += s.span.Length;
            }
            return l;
        }

        private struct Rec
        {
            public int codelen;
            public long maxcode;
            public bool term;
            /// <summary>
            /// The low 5 bits give the code length, bit 0x80 the term flag, and the bits from 8 up
            /// the max code, aligned like maxcode. For example, 0x583 gives length 3, term true and
            /// maxcode 0xBFFFFFFF.
            /// </summary>
            public Rec(int v) { codelen = v & 0x1F; term = (v & 0x80) != 0; maxcode = ((long)((v >> 8) + 1) << (32 - codelen)) - 1; }
        }
        [System.Diagnostics.DebuggerDisplayAttribute("'{span}'")]
        private struct Slice
        {
            public ByteSpan span;
            public bool leaf;
        }
    }
}
