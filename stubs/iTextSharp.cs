// Stand-in for the iTextSharp 5 parser types that no served package has: the parser's Matrix, and the font that
// turns the bytes of a shown string into text through the font's ToUnicode CMap or its encoding. The font reads the
// PDF through iTextSharp.LGPLv2.Core (iTextSharp 4.1.6), whose own DocumentFont gives the glyph widths; that
// DocumentFont exists there and is used as it is. Only the members that src/ calls are here.
using System;
using System.Collections.Generic;
using System.Text;

namespace iTextSharp.text.pdf.parser
{
	/// <summary>
	/// A 3x3 affine matrix kept as its nine values in row order; a point is a row vector multiplied on the left,
	/// so a.Multiply(b) applies a first and then b.
	/// </summary>
	public class Matrix
	{
		public const int I11 = 0;
		public const int I31 = 6;
		public const int I32 = 7;

		readonly float[] vals = new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

		// The identity.
		public Matrix ()
		{
		}

		// A translation by (tx, ty).
		public Matrix (float tx, float ty)
		{
			vals[6] = tx;
			vals[7] = ty;
		}

		// The matrix [a b 0; c d 0; e f 1] that the PDF operators cm and Tm give as "a b c d e f".
		public Matrix (float a, float b, float c, float d, float e, float f)
		{
			vals[0] = a;
			vals[1] = b;
			vals[3] = c;
			vals[4] = d;
			vals[6] = e;
			vals[7] = f;
		}

		public float this[int index]
		{
			get { return vals[index]; }
		}

		public Matrix Multiply (Matrix by)
		{
			var result = new Matrix();
			float[] a = vals, b = by.vals, c = result.vals;
			for (int row = 0; row < 3; row++)
				for (int column = 0; column < 3; column++)
					c[row * 3 + column] = a[row * 3] * b[column] + a[row * 3 + 1] * b[3 + column] + a[row * 3 + 2] * b[6 + column];
			return result;
		}
	}
}

namespace iTextSharp.text.pdf
{
	/// <summary>
	/// A font of a page's resources that decodes shown strings to text: through its ToUnicode CMap where it has one,
	/// else for a simple font through its encoding and Differences (glyph names by the package's GlyphList), else for
	/// a Type0 font with a UCS-2 or UTF-16 CMap by the codes themselves. Codes that map to nothing give no text.
	/// Widths come from the package's DocumentFont: widths[code] per byte code (zero for Type0 fonts, whose codes
	/// are wider than a byte), GetWidth(character) per Unicode character.
	/// </summary>
	public class CMapAwareDocumentFont
	{
		// Width of each one-byte code in thousandths of the font size; 256 entries.
		public int[] widths = new int[256];

		readonly DocumentFont font;
		readonly bool isType0;
		// Code (with its length in bytes) to text, from the ToUnicode CMap.
		readonly Dictionary<long, string> toUnicode;
		// The ToUnicode CMap's code space: lowest and highest code of each range, byte by byte.
		readonly List<byte[][]> codeSpaces = new List<byte[][]>();
		// Byte code to text for simple fonts, from the encoding.
		readonly string[] byteToUnicode;
		// A Type0 font whose CMap's codes are UCS-2 or UTF-16 values.
		readonly bool codesAreUnicode;

		public CMapAwareDocumentFont (PrIndirectReference refFont)
		{
			var fontDictionary = PdfReader.GetPdfObject(refFont) as PdfDictionary ?? new PdfDictionary();
			try
			{
				font = BaseFont.CreateFont(refFont) as DocumentFont;
			}
			catch (Exception)
			{
				// A font the package cannot read keeps zero widths; its text is still decoded below.
				font = null;
			}
			int[] fontWidths = font?.Widths;
			if (fontWidths != null)
				Array.Copy(fontWidths, widths, Math.Min(fontWidths.Length, widths.Length));
			isType0 = PdfName.Type0.Equals(PdfReader.GetPdfObjectRelease(fontDictionary.Get(PdfName.Subtype)));

			if (PdfReader.GetPdfObjectRelease(fontDictionary.Get(PdfName.Tounicode)) is PrStream toUnicodeStream)
			{
				toUnicode = new Dictionary<long, string>();
				try
				{
					ReadToUnicode(PdfReader.GetStreamBytes(toUnicodeStream));
				}
				catch (Exception)
				{
					// A damaged CMap keeps what was read before the damage.
				}
			}
			PdfObject encoding = PdfReader.GetPdfObjectRelease(fontDictionary.Get(PdfName.Encoding));
			if (isType0)
			{
				string cmapName = encoding is PdfName ? PdfName.DecodeName(encoding.ToString()) : "";
				codesAreUnicode = cmapName.Contains("UCS2") || cmapName.Contains("UTF16");
			}
			else
				byteToUnicode = ReadEncoding(fontDictionary, encoding);
		}

		public int GetWidth (int char1)
		{
			return font != null ? font.GetWidth(char1) : 0;
		}

		public string Decode (byte[] cidbytes, int offset, int len)
		{
			var text = new StringBuilder();
			int end = offset + len;
			for (int i = offset; i < end; )
			{
				int codeLength = GetCodeLength(cidbytes, i, end);
				long code = 0;
				for (int k = 0; k < codeLength; k++)
					code = (code << 8) | cidbytes[i + k];
				string decoded = null;
				if (toUnicode != null)
					toUnicode.TryGetValue(((long)codeLength << 32) | code, out decoded);
				if (decoded == null && codeLength == 1 && byteToUnicode != null)
					decoded = byteToUnicode[code];
				if (decoded == null && codesAreUnicode)
					decoded = ((char)code).ToString();
				if (decoded != null)
					text.Append(decoded);
				i += codeLength;
			}
			return text.ToString();
		}

		// Simple fonts take one byte a code. Type0 fonts take the length of the ToUnicode code space range that
		// holds the bytes, else two bytes (Identity-H and most others).
		int GetCodeLength (byte[] bytes, int start, int end)
		{
			if (!isType0)
				return 1;
			foreach (byte[][] range in codeSpaces)
			{
				byte[] low = range[0], high = range[1];
				if (start + low.Length > end)
					continue;
				bool inside = true;
				for (int k = 0; k < low.Length && inside; k++)
					inside = bytes[start + k] >= low[k] && bytes[start + k] <= high[k];
				if (inside)
					return low.Length;
			}
			return Math.Min(2, end - start);
		}

		// Reads the codespacerange, bfchar and bfrange sections of a ToUnicode CMap. Each section's entries are the
		// operands of its end operator.
		void ReadToUnicode (byte[] cmap)
		{
			var parser = new PdfContentParser(new PrTokeniser(cmap));
			IList<PdfObject> operands = new List<PdfObject>();
			while ((operands = parser.Parse(operands)).Count > 0)
			{
				string op = operands[operands.Count - 1].ToString();
				int count = operands.Count - 1;
				if (op == "endcodespacerange")
				{
					for (int k = 0; k + 1 < count; k += 2)
					{
						if (operands[k] is PdfString low && operands[k + 1] is PdfString high && low.GetOriginalBytes().Length == high.GetOriginalBytes().Length)
							codeSpaces.Add(new[] { low.GetOriginalBytes(), high.GetOriginalBytes() });
					}
					codeSpaces.Sort((a, b) => a[0].Length - b[0].Length);
				}
				else if (op == "endbfchar")
				{
					for (int k = 0; k + 1 < count; k += 2)
					{
						if (operands[k] is PdfString source)
						{
							string destination = DecodeDestination(operands[k + 1]);
							if (destination != null)
								toUnicode[CodeKey(source.GetOriginalBytes())] = destination;
						}
					}
				}
				else if (op == "endbfrange")
				{
					for (int k = 0; k + 2 < count; k += 3)
					{
						if (!(operands[k] is PdfString lowString) || !(operands[k + 1] is PdfString highString))
							continue;
						byte[] low = lowString.GetOriginalBytes();
						long first = CodeValue(low), last = CodeValue(highString.GetOriginalBytes());
						// A range is at most 65536 codes long.
						last = Math.Min(last, first + 0xFFFF);
						if (operands[k + 2] is PdfArray destinations)
						{
							for (long code = first; code <= last && code - first < destinations.Size; code++)
							{
								string destination = DecodeDestination(destinations[(int)(code - first)]);
								if (destination != null)
									toUnicode[((long)low.Length << 32) | code] = destination;
							}
						}
						else
						{
							string destination = DecodeDestination(operands[k + 2]);
							if (string.IsNullOrEmpty(destination))
								continue;
							// The last character of the destination counts up along the range.
							string stem = destination.Substring(0, destination.Length - 1);
							int lastChar = destination[destination.Length - 1];
							for (long code = first; code <= last; code++)
								toUnicode[((long)low.Length << 32) | code] = stem + (char)(lastChar + (code - first));
						}
					}
				}
				operands.Clear();
			}
		}

		static long CodeValue (byte[] code)
		{
			long value = 0;
			foreach (byte b in code)
				value = (value << 8) | b;
			return value;
		}

		static long CodeKey (byte[] code)
		{
			return ((long)code.Length << 32) | CodeValue(code);
		}

		// A destination is UTF-16BE in a string, or a glyph name.
		static string DecodeDestination (PdfObject destination)
		{
			if (destination is PdfString text)
			{
				byte[] bytes = text.GetOriginalBytes();
				return bytes.Length % 2 == 0 ? Encoding.BigEndianUnicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
			}
			if (destination is PdfName name)
				return GlyphText(PdfName.DecodeName(name.ToString()));
			return null;
		}

		// The text of each byte code of a simple font: the base encoding (WinAnsi unless named otherwise; Symbol
		// and ZapfDingbats their own), then the Differences by glyph name.
		static string[] ReadEncoding (PdfDictionary fontDictionary, PdfObject encoding)
		{
			string baseFontName = fontDictionary.Get(PdfName.Basefont) is PdfName baseFont ? PdfName.DecodeName(baseFont.ToString()) : "";
			string baseEncoding = BaseFont.WINANSI;
			if (baseFontName.EndsWith(BaseFont.SYMBOL))
				baseEncoding = BaseFont.SYMBOL;
			else if (baseFontName.EndsWith(BaseFont.ZAPFDINGBATS))
				baseEncoding = BaseFont.ZAPFDINGBATS;
			PdfArray differences = null;
			PdfName encodingName = encoding as PdfName;
			if (encoding is PdfDictionary encodingDictionary)
			{
				encodingName = PdfReader.GetPdfObjectRelease(encodingDictionary.Get(new PdfName("BaseEncoding"))) as PdfName;
				differences = PdfReader.GetPdfObjectRelease(encodingDictionary.Get(new PdfName("Differences"))) as PdfArray;
			}
			if (encodingName != null)
			{
				string name = PdfName.DecodeName(encodingName.ToString());
				if (name == "MacRomanEncoding")
					baseEncoding = BaseFont.MACROMAN;
				else if (name == "PDFDocEncoding")
					baseEncoding = PdfObject.TEXT_PDFDOCENCODING;
				else
					baseEncoding = BaseFont.WINANSI;
			}

			var table = new string[256];
			var oneByte = new byte[1];
			for (int code = 0; code < 256; code++)
			{
				oneByte[0] = (byte)code;
				try
				{
					table[code] = PdfEncodings.ConvertToString(oneByte, baseEncoding);
				}
				catch (Exception)
				{
					table[code] = PdfEncodings.ConvertToString(oneByte, BaseFont.WINANSI);
				}
			}
			if (differences != null)
			{
				int code = 0;
				for (int k = 0; k < differences.Size; k++)
				{
					PdfObject entry = PdfReader.GetPdfObjectRelease(differences[k]);
					if (entry is PdfNumber number)
						code = number.IntValue;
					else if (entry is PdfName glyph)
					{
						string text = GlyphText(PdfName.DecodeName(glyph.ToString()));
						if (code >= 0 && code < 256 && text != null)
							table[code] = text;
						code++;
					}
				}
			}
			return table;
		}

		// A glyph name's text: by the Adobe glyph list, or from a uniXXXX[XXXX...] or uXXXX[XX] name.
		static string GlyphText (string glyphName)
		{
			int[] unicode = GlyphList.NameToUnicode(glyphName);
			if (unicode != null && unicode.Length > 0)
			{
				var text = new StringBuilder();
				foreach (int codePoint in unicode)
					text.Append(char.ConvertFromUtf32(codePoint));
				return text.ToString();
			}
			var hexStyle = System.Globalization.NumberStyles.AllowHexSpecifier;
			if (glyphName.StartsWith("uni") && glyphName.Length >= 7 && (glyphName.Length - 3) % 4 == 0)
			{
				var text = new StringBuilder();
				for (int k = 3; k < glyphName.Length; k += 4)
				{
					if (!int.TryParse(glyphName.Substring(k, 4), hexStyle, null, out int value) || (value >= 0xD800 && value <= 0xDFFF))
						return null;
					text.Append((char)value);
				}
				return text.ToString();
			}
			if (glyphName.StartsWith("u") && glyphName.Length >= 5 && glyphName.Length <= 7)
			{
				if (int.TryParse(glyphName.Substring(1), hexStyle, null, out int value) && value <= 0x10FFFF && (value < 0xD800 || value > 0xDFFF))
					return char.ConvertFromUtf32(value);
			}
			return null;
		}
	}
}
