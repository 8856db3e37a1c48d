/*
 * Gathers static helpers for several jobs: mapping a language id and sublanguage id to a language
 * tag, converting integers to and from padded base-32 text, counting set bits, escaping and
 * unescaping the five XML special characters, reading big-endian integers and strings out of a
 * ByteSpan, guessing an image file extension from leading bytes, and looking up how a MobiTag
 * value should be interpreted. The methods keep no state between calls; the only static data are
 * the language table, the base-32 digit string and the tag-type dictionary.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace Scriptorium
{

    internal static class Utilities
    {


        /// <summary>
        /// Short factory that keeps the language table below compact; each call builds one entry
        /// from a sublanguage id and a tag.
        /// </summary>
        private static SLanguage _(int id, string l)
        {
            return new SLanguage { sublangID = id, language = l };
        }

        /// <summary>
        /// One sublanguage entry: the id that GetLanguage compares against and the tag string it
        /// returns.
        /// </summary>
        private struct SLanguage
        {
            public int sublangID;
            public string language;

            public SLanguage(int subID, string lang)
            {
                sublangID = subID;
                language = lang;
            }
        }

        /// <summary>
        /// Jagged table indexed by language id, with the index written as a comment after each row;
        /// each row lists the sublanguage ids known for that language. Ids with no language hold
        /// empty arrays so that later rows keep their positions. Rows are not sorted by sublanguage
        /// id, and some rows repeat a tag under two ids, as row 10 does for ids 0 and 4.
        /// </summary>
        static SLanguage[][] mobiLangDict = new SLanguage[][]
        {        new SLanguage[0],                                      // 0
        new[] {_(0, "ar"), _(5, "ar-dz"), _(15, "ar-bh"), _(3, "ar-eg"), _(2, "ar-iq"), _(11, "ar-jo"),
                  _(13, "ar-kw"), _(12, "ar-lb"), _(4, "ar-ly"), _(6, "ar-ma"), _(8, "ar-om"), _(16, "ar-qa"),
                  _(1, "ar-sa"), _(10, "ar-sy"), _(7, "ar-tn"), _(14, "ar-ae"), _(9, "ar-ye")},           //  1
        new[] { _(0, "bg") },                                   //  2
        new[] { _(0, "ca") },                                   //  3
        new[] {_(0, "zh"), _(3, "zh-hk"), _(2, "zh-cn"), _(4, "zh-sg"), _(1, "zh-tw")},   //  4
        new[] { _(0, "cs") },                                   //  5
        new[] { _(0, "da") },                                   //  6
        new[] { _(1, "de"), _(3, "de-at"), _(5, "de-li"), _(4, "de-lu"), _(2, "de-ch") },   //  7
        new[] { _(0, "el") },                                   //  8
        new[] { _(3, "en-au"), _(40, "en-bz"), _(4, "en-ca"), _(6, "en-ie"), _(8, "en-jm"), _(5, "en-nz"),
                  _(13, "en-ph"), _(7, "en-za"), _(11, "en-tt"), _(2, "en-gb"), _(1, "en-us"), _(12, "en-zw") },   //  9
        new[] {_(0, "es"), _(4, "es"), _(44, "es-ar"), _(64, "es-bo"), _(52, "es-cl"), _(36, "es-co"),
                  _(20, "es-cr"), _(28, "es-do"), _(48, "es-ec"), _(68, "es-sv"), _(16, "es-gt"), _(72, "es-hn"),
                  _(8, "es-mx"), _(76, "es-ni"), _(24, "es-pa"), _(60, "es-py"), _(40, "es-pe"), _(80, "es-pr"),
                  _(56, "es-uy"), _(32, "es-ve")},                // 10
        new[] { _(0, "fi") },                                   // 11
        new[] { _(1, "fr"), _(2, "fr-be"), _(3, "fr-ca"), _(5, "fr-lu"), _(6, "fr-mc"), _(4, "fr-ch") },   // 12
        new[] { _(0, "he") },                                   // 13
        new[] { _(0, "hu") },                                   // 14
        new[] { _(0, "is") },                                   // 15
        new[] { _(1, "it"), _(2, "it-ch") },                      // 16
        new[] { _(0, "ja") },                                   // 17
        new[] { _(0, "ko") },                                   // 18
        new[] { _(1, "nl"), _(2, "nl-be") },                      // 19
        new[] { _(0, "no") },                                   // 20
        new[] { _(0, "pl") },                                   // 21
        new[] { _(2, "pt"), _(1, "pt-br") },                      // 22
        new[] { _(0, "rm") },                                   // 23
        new[] { _(0, "ro") },                                   // 24
        new[] { _(0, "ru") },                                   // 25
        new[] { _(0, "hr"),_(3,"sr")},                               // 26
        new[] { _(0, "sk") },                                   // 27
        new[] { _(0, "sq") },                                   // 28
        new[] { _(0, "sv"), _(1, "sv"), _(8, "sv-fi") },          // 29
        new[] { _(0, "th") },                                   // 30
        new[] { _(0, "tr") },                                   // 31
        new[] { _(0, "ur") },                                   // 32
        new[] { _(0, "id") },                                   // 33
        new[] { _(0, "uk") },                                   // 34
        new[] { _(0, "be") },                                   // 35
        new[] { _(0, "sl") },                                   // 36
        new[] { _(0, "et") },                                   // 37
        new[] { _(0, "lv") },                                   // 38
        new[] { _(0, "lt") },                                   // 39
        new SLanguage[0],                                      // 40
        new[] { _(0, "fa") },                                   // 41
        new[] { _(0, "vi") },                                   // 42
        new[] { _(0, "hy") },                                   // 43
        new[] { _(0, "az") },                                   // 44
        new[] { _(0, "eu") },                                   // 45
        new[] { _(0, "sb") },                                   // 46
        new[] { _(0, "mk") },                                   // 47
        new[] { _(0, "sx") },                                   // 48
        new[] { _(0, "ts") },                                   // 49
        new[] { _(0, "tn") },                                   // 50
        new SLanguage[0],                                      // 51
        new[] { _(0, "xh") },                                   // 52
        new[] { _(0, "zu") },                                   // 53
        new[] { _(0, "af") },                                   // 54
        new[] { _(0, "ka") },                                   // 55
        new[] { _(0, "fo") },                                   // 56
        new[] { _(0, "hi") },                                   // 57
        new[] { _(0, "mt") },                                   // 58
        new[] { _(0, "sz") },                                   // 59
        new SLanguage[0],                                      // 60
        new SLanguage[0],                                      // 61
        new[] { _(0, "ms") },                                   // 62
        new[] { _(0, "kk") },                                   // 63
        new SLanguage[0],                                      // 64
        new[] { _(0, "sw") },                                   // 65
        new SLanguage[0],                                      // 66
        new[] { _(2, "uz") },                                   // 67
        new[] { _(0, "tt") },                                   // 68
        new[] { _(0, "bn") },                                   // 69
        new[] { _(0, "pa") },                                   // 70
        new[] { _(0, "gu") },                                   // 71
        new[] { _(0, "or") },                                   // 72
        new[] { _(0, "ta") },                                   // 73
        new[] { _(0, "te") },                                   // 74
        new[] { _(0, "kn") },                                   // 75
        new[] { _(0, "ml") },                                   // 76
        new[] { _(0, "as") },                                   // 77
        new[] { _(0, "mr") },                                   // 78
        new[] { _(0, "sa") },                                   // 79
        new SLanguage[0],                                      // 80
        new SLanguage[0],                                      // 81
        new SLanguage[0],                                      // 82
        new SLanguage[0],                                      // 83
        new SLanguage[0],                                      // 84
        new SLanguage[0],                                      // 85
        new SLanguage[0],                                      // 86
        new[] { _(0, "x-kok") },                           // 87
        new SLanguage[0],                                      // 88
        new SLanguage[0],                                      // 89
        new SLanguage[0],                                      // 90
        new SLanguage[0],                                      // 91
        new SLanguage[0],                                      // 92
        new SLanguage[0],                                      // 93
        new SLanguage[0],                                      // 94
        new SLanguage[0],                                      // 95
        new SLanguage[0],                                      // 96
        new[] { _(0, "ne") },                                   // 97
            };

        /// <summary>
        /// Finds a tag by indexing the table with langID and scanning that row for the first entry
        /// whose sublanguage id matches. For example, GetLanguage(9, 2) returns "en-gb", while
        /// GetLanguage(9, 0) returns null because row 9 has no entry with id 0. An out-of-range
        /// langID, an empty row or an unmatched sublanguage id all return null, so callers must
        /// handle null.
        /// </summary>
        public static string GetLanguage(int langID, int sublangID)
        {
            // Both bounds are checked before indexing, so a negative or too-large id falls through
            // to null instead of throwing.
            if ((0 <= langID) && (langID < mobiLangDict.Length))
            {
                foreach (SLanguage dl in mobiLangDict[langID])
                {
                    if (dl.sublangID == sublangID) return dl.language;
                }
            }

            return null;
        }



        /// <summary>
        /// Writes the value into the end of a 256-character buffer one base-32 digit at a time,
        /// least significant digit first, then left-pads with '0' to at least npad characters.
        /// Example with value 100 and npad 4: 100 % 32 = 4 gives '4', then 3 % 32 = 3 gives '3', so
        /// n = 254; beg = min(254, 252) = 252, the two slots before the digits are zeroed, and the
        /// result is "0034". A negative value gives a negative remainder, which falls outside the
        /// digits string and throws.
        /// </summary>
        public static string ToBase32(int value, int npad = 4)
        {
            char[] bbuf = new char[256];
            // Clamping npad to at least 1 means value 0, which produces no digits, still yields
            // "0" rather than an empty string.
            npad = Math.Max(npad, 1);
            int n = bbuf.Length;

            for (int v = value; v != 0; v /= 32)
            {
                bbuf[--n] = digits[v % 32];
            }

            // Taking the smaller index keeps every digit when the number is already longer than
            // npad, so padding never truncates.
            int beg = Math.Min(n, bbuf.Length - npad);

            for (int i = beg; i < n; ++i)
            {
                bbuf[i] = '0';
            }

            return new string(bbuf, beg, bbuf.Length - beg);
        }

        /// <summary>
        /// Holds the digit for each value from 0 to 31: the ten decimal digits followed by the
        /// upper-case letters A to V.
        /// </summary>
        private static string digits = "0123456789ABCDEFGHIJKLMNOPQRSTUV";

        /// <summary>
        /// Reads the digits from right to left, multiplying each by a scale that starts at 1 and
        /// grows by a factor of 32 per position. For "0034", '4' adds 4, '3' adds 3 × 32 = 96, and
        /// the zeros add nothing, giving 100, which matches ToBase32(100).
        /// </summary>
        public static int FromBase32(string str_num)
        {
            // Inside the checked block, any product or scale that leaves its integer range throws
            // OverflowException instead of wrapping.
            checked
            {
                int result = 0;
                int ix = str_num.Length - 1;
                long scale = 1;

                while (0 <= ix)
                {
                    char ch = str_num[ix];
                    int v = ch - '0';
                    // Casting to uint turns characters below '0' into large numbers, so only '0'
                    // to '9' keep their digit value; every other character is read as an offset
                    // from 'A', so 'V' gives 31.
                    if (9 < (uint)v) v = 10 + ch - 'A';
                    result += (int)(v * scale);
                    --ix;
                    scale *= 32;
                }

                return result;
            }
        }

        /// <summary>
        /// Counts set bits by clearing the lowest one on each pass, so the loop runs once per set
        /// bit. For 12 (binary 1100), 12 &amp; 11 = 8 and then 8 &amp; 7 = 0, giving 2. A negative
        /// value counts its two's-complement bits, so -1 gives 32.
        /// </summary>
        public static int GetBitCount(int value)
        {
            int bit_count = 0;

            for (; value != 0; value &= (value - 1))
            {
                ++bit_count;
            }

            return bit_count;
        }

        /// <summary>
        /// The ampersand is replaced first; replacing it later would turn the '&amp;' of the
        /// entities just inserted into "&amp;amp;" a second time.
        /// </summary>
        public static string Escape(string str)
        {
            str = str.Replace("&", "&amp;");
            str = str.Replace("<", "&lt;");
            str = str.Replace(">", "&gt;");
            str = str.Replace("\"", "&quot;");
            str = str.Replace("'", "&apos;");
            return str;
        }

        /// <summary>
        /// The ampersand entity is decoded last, so text such as "&amp;amp;lt;" becomes "&amp;lt;"
        /// rather than "&lt;", which makes this the inverse of Escape.
        /// </summary>
        public static string UnEscape(string str)
        {
            str = str.Replace("&lt;", "<");
            str = str.Replace("&gt;", ">");
            str = str.Replace("&quot;", "\"");
            str = str.Replace("&apos;", "'");
            str = str.Replace("&amp;", "&");
            return str;
        }

        /// <summary>
        /// Offsets are relative to the span's Start, not to the start of the underlying array.
        /// </summary>
        public static int UnpackByte(ByteSpan bs, int offset)
        {
            return (int)bs.Bytes[bs.Start + offset];
        }

        /// <summary>
        /// Reads two bytes in big-endian order: bytes 0x01 0x02 give 0x0102 = 258.
        /// </summary>
        public static int UnpackShort(ByteSpan bs, int offset)
        {
            offset += bs.Start;
            return bs.Bytes[offset] << 8 | bs.Bytes[offset + 1];
        }

        /// <summary>
        /// Reads four bytes in big-endian order; when the first byte has its top bit set, the shift
        /// lands in the sign bit and the result is a negative int.
        /// </summary>
        public static int UnpackInt(ByteSpan bs, int offset)
        {
            offset += bs.Start;
            return bs.Bytes[offset] << 24 | bs.Bytes[offset + 1] << 16 | bs.Bytes[offset + 2] << 8 | bs.Bytes[offset + 3];
        }

        /// <summary>
        /// Decodes count bytes starting at index with the given encoding; the public overloads
        /// below all route through here, passing the span's Start and Length.
        /// </summary>
        private static string UnpackString(Encoding enc, byte[] bytes, int index, int count)
        {
            return enc.GetString(bytes, index, count);
        }

        public static string UnpackString(Encoding enc, ByteSpan bs)
        {
            return UnpackString(enc, bs.Bytes, bs.Start, bs.Length);
        }

        public static string UnpackASCII(ByteSpan bs)
        {
            // Looks the encoding up by name on each call.
            return UnpackString(Encoding.GetEncoding("ascii"), bs.Bytes, bs.Start, bs.Length);
        }

        public static string UnpackUTF16(ByteSpan bs)
        {
            // Decodes UTF-16 in big-endian byte order.
            return UnpackString(Encoding.BigEndianUnicode, bs.Bytes, bs.Start, bs.Length);
        }

        /// <summary>
        /// Emits two lowercase hex digits per byte from Start up to End, so bytes 0x0A 0xFF become
        /// "0aff"; the builder is sized to exactly that length.
        /// </summary>
        public static string UnpackHex(ByteSpan bs)
        {
            StringBuilder sb = new StringBuilder(bs.Length * 2);

            for (int x = bs.Start; x < bs.End; ++x)
            {
                sb.AppendFormat("{0:x2}", bs.Bytes[x]);
            }

            return sb.ToString();
        }



        // decide what the extension should be for an image based on its header
        public static string DetectImageExtension(ByteSpan bs)
        {
            // Ten bytes are required because the JPEG checks read the span up to offset 10;
            // shorter data returns null before any comparison is made.
            if (bs.Length < 10)
                return null;
            // Checks run in a fixed order and the first match wins; both JPEG variants are
            // recognised by marker text at offsets 6 to 10 rather than at the start.
            if (bs.Span(6, 10) == "JFIF")
                return ".jpeg";
            if (bs.Span(6, 10) == "Exif")
                return ".jpeg";

            if (bs.Span(0, 8) == "\u0089PNG\r\n\u001A\n")
                return ".png";

            if (bs.Span(0, 8) == "#define ")
                return ".xbm";

            if (bs.Span(0, 6) == "GIF87a")
                return ".gif";
            if (bs.Span(0, 6) == "GIF89a")
                return ".gif";

            if (bs.Span(0, 4) == "Y\u00A6j\u0095")
                return ".rast";

            if (bs.Span(0, 3) == "P\u0001\u00DA")
                return ".rgb";

            if (bs.Span(0, 2) == "MM")
                return ".tiff";
            if (bs.Span(0, 2) == "II")
                return ".tiff";

            if (bs.Span(0, 2) == "BM")
                return ".bmp";
            if (bs.Span(0, 2) == "\u0001\u00DA")
                return ".rgb";

            // Handles the netpbm family by its second byte when the third byte is whitespace: "P1"
            // or "P4" give .pbm, "P2" or "P5" give .pgm, and "P3" or "P6" give .ppm, so "P6\n"
            // yields .ppm. Any other second byte falls through to null.
            if (bs[0] == 'P')
            {
                byte c = bs[2];
                if (c == ' ' || c == '\t' || c == '\r' || c == '\n')
                {
                    byte d = bs[1];
                    if (d == '1' || d == '4')
                        return ".pbm";
                    else if (d == '2' || d == '5')
                        return ".pgm";
                    else if (d == '3' || d == '6')
                        return ".ppm";
                }
            }

            return null;
        }


        // return the type of data that the tag value should be interpretted as. If a type
        // cannot be determined don't blow up because SOON there will be new mobitags that we
        // don't know about yet that will show up in older books, so still capture their values
        private static Dictionary<MobiTag, MobiTagType> mobiTagTypeByTag = new Dictionary<MobiTag, MobiTagType>
    {
    { MobiTag.DrmServerId, MobiTagType.String },
    { MobiTag.DrmCommerceId, MobiTagType.String },
    { MobiTag.DrmEbookbaseBookId, MobiTagType.String },
    { MobiTag.Creator, MobiTagType.String },
    { MobiTag.Publisher, MobiTagType.String },
    { MobiTag.Imprint, MobiTagType.String },
    { MobiTag.Description, MobiTagType.String },
    { MobiTag.ISBN, MobiTagType.String },
    { MobiTag.Subject, MobiTagType.String },
    { MobiTag.Published, MobiTagType.String },
    { MobiTag.Review, MobiTagType.String },
    { MobiTag.Contributor, MobiTagType.String },
    { MobiTag.Rights, MobiTagType.String },
    { MobiTag.SubjectCode, MobiTagType.String },
    { MobiTag.Type, MobiTagType.String },
    { MobiTag.Source, MobiTagType.String },
    { MobiTag.ASIN, MobiTagType.String },
    { MobiTag.versionNumber, MobiTagType.String },
    { MobiTag.Adult, MobiTagType.String },
    { MobiTag.Price, MobiTagType.String },
    { MobiTag.Currency, MobiTagType.String },
    { MobiTag.FixedLayout, MobiTagType.String },
    { MobiTag.BookType, MobiTagType.String },
    { MobiTag.OrientationLock, MobiTagType.String },
    { MobiTag.OriginalResolution, MobiTagType.String },
    { MobiTag.ZeroGutter, MobiTagType.String },
    { MobiTag.ZeroMargin, MobiTagType.String },
    { MobiTag.CoverImage, MobiTagType.String },
    { MobiTag.RegionMagnification, MobiTagType.String },
    { MobiTag.DictShortName, MobiTagType.String },
    { MobiTag.Watermark, MobiTagType.String },
    { MobiTag.DocumentType, MobiTagType.String },
    { MobiTag.LastUpdateTime, MobiTagType.String },
    { MobiTag.UpdatedTitle, MobiTagType.String },
    { MobiTag.ASIN_504, MobiTagType.String },
    { MobiTag.Language, MobiTagType.String },
    { MobiTag.TextDirection, MobiTagType.String },
    { MobiTag.UnknownLogicalValue, MobiTagType.String },
    { MobiTag.OriginalSourceDescription, MobiTagType.String },
    { MobiTag.KindlegenBuildRevNumber, MobiTagType.String },
    { MobiTag.Sample, MobiTagType.Number },
    { MobiTag.StartOffset, MobiTagType.Number },
    { MobiTag.BoundarySection, MobiTagType.Number },
    { MobiTag.CountOfResources, MobiTagType.Number },
    { MobiTag.UnidentifiedCount, MobiTagType.Number },
    { MobiTag.CoverOffset, MobiTagType.Number },
    { MobiTag.ThumbOffset, MobiTagType.Number },
    { MobiTag.HasFakeCover, MobiTagType.Number },
    { MobiTag.CreatorSoftware, MobiTagType.Number },
    { MobiTag.CreatorMajorVersion, MobiTagType.Number },
    { MobiTag.CreatorMinorVersion, MobiTagType.Number },
    { MobiTag.CreatorBuildNumber, MobiTagType.Number },
    { MobiTag.ClippingLimit, MobiTagType.Number },
    { MobiTag.PublisherLimit, MobiTagType.Number },
    { MobiTag.TextToSpeechDisabled, MobiTagType.Number },
    { MobiTag.RentalIndicator, MobiTagType.Number },
    { MobiTag.TamperProofKeys, MobiTagType.Hex },
    { MobiTag.FontSignature, MobiTagType.Hex },
    { MobiTag.Unknown1, MobiTagType.Hex },
    { MobiTag.Unknown2, MobiTagType.Hex },
    { MobiTag.Unknown4, MobiTagType.Hex },
    { MobiTag.Unknown5, MobiTagType.Hex },
    { MobiTag.Unknown6, MobiTagType.Hex },
    { MobiTag.Unknown7, MobiTagType.Hex }
    };

        /// <summary>
        /// Uses TryGetValue so that one lookup both tests and fetches; the result is String, Number
        /// or Hex for listed tags and Unknown for every other tag.
        /// </summary>
        public static MobiTagType GetMobiTagType(MobiTag mobiTag)
        {
            MobiTagType result;
            if (mobiTagTypeByTag.TryGetValue(mobiTag, out result) == false) result = MobiTagType.Unknown;
            return result;
        }

    }

}
