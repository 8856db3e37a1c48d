/*
 * A value-type window over a shared byte array, given by a start and a length, with slicing, byte
 * indexing, comparison against strings, and read-only stream and enumerator views. Slices made by
 * Span, Head and Tail all point at the same array, so writing through the indexer changes every
 * span and stream that covers those bytes. Indexes and bounds pass through AdjustIndex. There a
 * negative value counts back from the end, and every value is clamped into range rather than
 * rejected. Streams and enumerators copy the struct, so they keep the bounds it had when they were
 * created.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Scriptorium
{
    struct ByteSpan: IEnumerable<byte>
    { 
        public byte[] bytes;

        private int start;
        private int length;

        /// <summary>
        /// start and end are adjusted against the whole array, not against a parent span. For a
        /// 10-byte array, start 2 and end -1 give start 2 and length 7. An end that lands before
        /// start throws ArgumentException.
        /// </summary>
        public ByteSpan(byte[] bytes, int start, int end)
        {
            this.bytes = bytes;
            this.start = AdjustIndex(bytes.Length, start);
            this.length = AdjustIndex(bytes.Length, end) - this.start;

            if (length < 0) throw new ArgumentException();
        }

        public ByteSpan(byte[] bytes) : this(bytes, 0, bytes.Length) { }

        public byte[] Bytes { get { return bytes; } }
        public int Start { get { return start; } }
        public int Length { get { return length; } }
        public int End { get { return start + length; } }

        /// <summary>
        /// Negative indexes count back from the span's end, so on a span of length 5, index -1
        /// reads the last byte.
        /// </summary>
        public byte this[int index]
        {
            get { return bytes[Start + AdjustIndex(index)]; }
            set { bytes[Start + AdjustIndex(index)] = value; }
        }
        /// <summary>
        /// Bounds are relative to this span and clamped, so the result never reaches outside it. On
        /// a span of length 6, Span(2, 100) covers offsets 2 to 6, and Span(-2, 6) covers the last
        /// two bytes.
        /// </summary>
        public ByteSpan Span(int start, int end)
        {
            end = Math.Min(end, Length);
            start = AdjustIndex(start);
            end = AdjustIndex(end);
            return new ByteSpan(Bytes, Start + start, Start + end);
        }

        /// <summary>
        /// Keeps the first end bytes; an end above Length is clamped to the whole span.
        /// </summary>
        public ByteSpan Head(int end)
        {
            end = AdjustIndex(end);
            return new ByteSpan(Bytes, Start, Start + end);
        }

        /// <summary>
        /// Drops the first start bytes, as MobiBook does to skip section headers.
        /// </summary>
        public ByteSpan Tail(int start)
        {
            start = AdjustIndex(start);
            return new ByteSpan(Bytes, Start + start, End);
        }

        /// <summary>
        /// Compares each byte with the character's code, and the lengths must be equal, so only
        /// strings whose characters all fall below 256 can match.
        /// </summary>
        private static bool equal(ByteSpan bs, string s)
        {
            if (bs.Length != s.Length) return false;

            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (bs[i] != c) return false;
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// This comparison drives the header and tag checks in the inflators and in MobiBook, for
        /// example huff.Head(8) against a fixed 8-character string.
        /// </summary>
        public static bool operator ==(ByteSpan bs, string s)
        {
            return equal(bs, s);
        }

        public override string ToString()
        {
            return Utilities.UnpackASCII(this);
        }

        public static bool operator !=(ByteSpan bs, string s)
        {
            return !equal(bs, s);
        }

        /// <summary>
        /// The MemoryStream reads the same array region directly instead of a copy.
        /// </summary>
        public MemoryStream AsStream()
        {
            return new MemoryStream(Bytes, Start, Length);
        }

        /// <summary>
        /// A read-only, seekable stream over a span; Write and SetLength throw
        /// InvalidDataException.
        /// </summary>
        private class ByteSpanStream: Stream
        {
            private ByteSpan byteSpan;
            private int position;

            public ByteSpanStream(ByteSpan byteSpan)
            {
                this.byteSpan = byteSpan;
                this.position = 0;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return true; } }
            public override bool CanWrite { get { return false; } }
            public override void Flush() { }
            public override long Length { get { return byteSpan.Length; } }

            /// <summary>
            /// Setting Position outside 0..Length throws, while Seek clamps instead.
            /// </summary>
            public override long Position { 
                get { return position; }
                set { 
                    if (0 <= value && value <= Length)
                    {
                        position = (int)value;
                    }
                    else
                    {
                        throw new IndexOutOfRangeException();
                    }
                }  
            }

            /// <summary>
            /// Copies at most the bytes left after position. With Length 10 and position 8, a
            /// request for 5 copies 2 and returns 2; at the end it returns 0.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (count < 0) throw new IndexOutOfRangeException();

                int available = byteSpan.Length - position;
                count = Math.Min(count, available);

                byteSpan.Span(position, position + count).CopyTo(buffer, offset);
                position += count;

                return count;
            }

            public override long Seek(long offset, System.IO.SeekOrigin origin)
            {
                int p;
                switch (origin)
                {
                    case System.IO.SeekOrigin.Begin:
                        p = 0;
                        break;

                    case System.IO.SeekOrigin.End:
                        p = byteSpan.Length;
                        break;

                    case System.IO.SeekOrigin.Current:
                        p = position;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // The target is clamped to 0..Length. With Length 10, Seek(-3, End) lands at 7,
                // and a further Seek(5, Current) stops at 10.
                p += (int)offset;
                position = Math.Max(0, Math.Min(p, byteSpan.Length));
                return position;
            }

            public override void SetLength(long value)
            {
                throw new System.IO.InvalidDataException();
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new System.IO.InvalidDataException();
            }
        }

        public Stream CreateStream()
        {
            return new ByteSpanStream(this);
        }

        public void CopyTo(byte[] buffer, int offset)
        {
            // Throws IndexOutOfRangeException before writing anything if buffer cannot hold Length
            // bytes from offset.
            if (buffer.Length < offset + Length) throw new IndexOutOfRangeException();

            for (int i = 0; i < length; i++)
            {
                buffer[offset + i] = bytes[start + i];
            }
        }

        /// <summary>
        /// Starts before the first byte, so Current is valid only after MoveNext has returned true;
        /// Reset is unsupported.
        /// </summary>
        public struct ByteEnumerable: IEnumerator<byte>
        {
            private ByteSpan bs;
            private int index;

            internal ByteEnumerable(ByteSpan bs)
            {
                this.bs = bs;
                index = -1;
            }

            public bool MoveNext()
            {
                index++;
                return index < bs.Length;
            }

            public byte Current
            {
                get
                {
                    if (0 <= index && index < bs.Length)
                    {
                        return bs[index];
                    }
                    else
                    {
                        throw new InvalidOperationException();
                    }
                }
            }

            object System.Collections.IEnumerator.Current { get { return Current; } }

            public void Dispose() { }

            public void Reset()
            {
                throw new NotSupportedException();
            }
        }

        public IEnumerator<byte> GetEnumerator()
        {
            return new ByteEnumerable(this);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return new ByteEnumerable(this);
        }

        /// <summary>
        /// Turns a possibly negative index into an offset within 0..length: with length 10, -3
        /// becomes 7, 15 becomes 10 and -20 becomes 0.
        /// </summary>
        private static int AdjustIndex(int length, int index)
        {
            if (index < 0) index += length;
            index = Math.Max(0, Math.Min(index, length));
            return index;
        }

        private int AdjustIndex(int index)
        {
            return AdjustIndex(Length, index);
        }
    }
}
