/*
 * Reads named entries out of a book container and turns them into text or XML documents.
 * Subclasses supply raw bytes through GetEntry, which returns null for a missing entry, and
 * ReadText and ReadXml decide whether that is an error. Decoding goes through the nested
 * EncodedTextReader, which first picks an encoding (byte order mark, XML encoding declaration,
 * strict UTF-8 or Cyrillic letter-pair statistics). For XML it also rewrites named character
 * entities into numeric references looked up in HtmlSchema.entities, so that table must be
 * initialized before XML is decoded; ReadXml does this itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace Scriptorium
{
	internal abstract class ABookContainer
	{
		/// <summary>
		/// Set once by each subclass constructor; ReadXml does not consult it and uses its own
		/// mimetype argument instead.
		/// </summary>
		internal readonly string Mimetype;
		/// <summary>
		/// Returns the entry's bytes, or null when no entry matches; both Read methods depend on
		/// null meaning "missing".
		/// </summary>
		internal abstract byte[] GetEntry(string entryName);
		internal abstract string GetLastEntryName();

		protected ABookContainer(string mimetype)
		{
			Mimetype = mimetype;
		}

		/// <summary>
		/// Decodes the entry without entity rewriting; a missing entry throws when required and
		/// returns null otherwise.
		/// </summary>
		internal TextReader ReadText(string entryName, bool required)
		{
			byte[] bytes = GetEntry(entryName);
			if (bytes == null)
			{
				if (required)
					throw new Exception("Entry is missing " + entryName);
				else
					return null;
			}
			return new StringReader(GetDecodedText(bytes, false));
		}

		/// <summary>
		/// The XML parse is tried first; only if it fails and the given mimetype is one of the
		/// HTML-like types does the lenient HtmlParser get the decoded text. Any other failed parse
		/// returns null even when required is true.
		/// </summary>
		internal XDocument ReadXml(string entryName, string mimetype, bool required)
		{
			byte[] bytes = GetEntry(entryName);
			if (bytes == null)
			{
				if (required)
					throw new Exception("Entry is missing " + entryName);
				else
					return null;
			}

			// Hack for SNB export which produces invalid XHTML 1.1 without xml version tag
			for (int i = 0; i < Math.Min(1000, bytes.Length); i++)
				if (bytes[i] == 'v' && bytes[i + 1] == 'e' && bytes[i + 2] == 'r' && bytes[i + 3] == 's' && bytes[i + 4] == 'i' && bytes[i + 5] == 'o' && bytes[i + 6] == 'n' && bytes[i + 7] == '=' && bytes[i + 9] == '1' && bytes[i + 10] == '.' && bytes[i + 11] == '1')
					bytes[i + 11] = (byte)'0';

			// Must run before the reader below is created, because the reader replaces named
			// entities from HtmlSchema.entities while XDocument pulls text from it.
			HtmlSchema.InitializeTables();

			XDocument xdoc = null;
			try
			{
				xdoc = XDocument.Load(new EncodedTextReader(bytes, true), LoadOptions.PreserveWhitespace);
			}
			catch (Exception)
			{
				// A parse failure is counted and swallowed so the HTML fallback below still gets
				// its chance.
				AnalyticsTracker.CountError(26);
				xdoc = null; // Just in case... exception might have been thrown after xdoc was initialized
			}

			if (xdoc == null)
			{
				// Some files (e.g. CHM) may have no metadata files and mimetype is set by extension, so fix it
				if (mimetype == "text/html" || mimetype == "application/xhtml+xml" || mimetype == "text/x-oeb1-document")
					xdoc = HtmlParser.ParseHtml(GetDecodedText(bytes, true));
			}

			return xdoc;
		}

		/// <summary>
		/// With isXml true the result has named entities rewritten exactly as the XML path sees
		/// them, so HtmlSchema tables must already be initialized.
		/// </summary>
		internal static string GetDecodedText(byte[] bytes, bool isXml)
		{
			return new EncodedTextReader(bytes, isXml).ReadToEnd();
		}

		/// <summary>
		/// Keeps one character of lookahead in CurrentChar, backed by innerBuffer and refilled from
		/// the StreamReader; a '\0' in CurrentChar marks end of input.
		/// </summary>
		private class EncodedTextReader : TextReader
		{
			private StreamReader reader;
			private bool isXml;

			private char[] innerBuffer;
			private int bufferLength;
			private int bufferPosition;

			private StringBuilder stringBuilder;

			private const int MaxEntityNameLength = 20;

			internal EncodedTextReader(byte[] bytes, bool isXml)
			{
				this.isXml = isXml;
				this.stringBuilder = new StringBuilder();

				// The same buffer first receives the pre-read used for encoding detection;
				// bufferLength 0 later forces a fresh read that overwrites it.
				innerBuffer = new char[10240];
				Encoding encoding = IdentifyEncoding(bytes, innerBuffer, isXml);
				MemoryStream stream = new MemoryStream(bytes);
				// detectEncodingFromByteOrderMarks is true, so a byte order mark in the data still
				// overrides the encoding chosen above.
				reader = new StreamReader(stream, encoding, true);
				bufferLength = 0;
				// Position -1 with length 0 makes the first ReadChar hit the refill branch, so
				// CurrentChar is valid once the constructor ends.
				bufferPosition = -1;
				ReadChar();
			}

			private Encoding IdentifyEncoding(byte[] bytes, char[] buffer, bool isXml)
			{
				// The pre-reader's CurrentEncoding reflects a byte order mark when one is present
				// and UTF-8 otherwise; that is the fallback if nothing below replaces it.
				StreamReader preReader = new StreamReader(new MemoryStream(bytes), true);
				preReader.ReadBlock(buffer, 0, buffer.Length);
				// Registering the code-pages provider makes windows-1251, koi8-r and windows-1252
				// available to Encoding.GetEncoding.
				Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
				Encoding encoding = preReader.CurrentEncoding;
				if (isXml)
				{
					// Finds "encoding" case-insensitively within the first 500 characters; a match
					// at index 0 counts as not found. An unknown or malformed declaration is only
					// counted, leaving the fallback encoding in place.
					int indexOfEncodingTag = IndexOf("encoding", buffer, 0, 500);
					if (indexOfEncodingTag > 0)
					{
						indexOfEncodingTag += "encoding".Length;
						while (indexOfEncodingTag < buffer.Length && char.IsWhiteSpace(buffer[indexOfEncodingTag]))
							indexOfEncodingTag++;
						if (indexOfEncodingTag < buffer.Length && buffer[indexOfEncodingTag] == '=')
						{
							indexOfEncodingTag++;
							while (indexOfEncodingTag < buffer.Length && char.IsWhiteSpace(buffer[indexOfEncodingTag]))
								indexOfEncodingTag++;
							// Without an opening quote the name is read up to the next space; for
							// example encoding = "koi8-r" yields koi8-r after trimming.
							char quoation = ' ';
							if (indexOfEncodingTag < buffer.Length && (buffer[indexOfEncodingTag] == '"' || buffer[indexOfEncodingTag] == '\''))
							{
								quoation = buffer[indexOfEncodingTag];
								indexOfEncodingTag++;
							}
							stringBuilder.Clear();
							while (indexOfEncodingTag < buffer.Length && buffer[indexOfEncodingTag] != quoation)
							{
								stringBuilder.Append(buffer[indexOfEncodingTag]);
								indexOfEncodingTag++;
							}
							string encodingString = stringBuilder.ToString().Trim();
							try
							{
								encoding = Encoding.GetEncoding(encodingString);
							}
							catch (Exception)
							{
								AnalyticsTracker.CountError(104);
							}
						}
						else
						{
							AnalyticsTracker.CountError(105);
						}
					}
					else
					{
						AnalyticsTracker.CountError(106);
					}
				}
				else if (System.Text.Unicode.Utf8.IsValid(bytes))
				{
					// Text that reads as strict UTF-8 (plain ASCII among it) is UTF-8; the letter
					// pair statistics below would take its Cyrillic for a foreign code page.
					encoding = Encoding.UTF8;
				}
				else
				{
					// Statistics look at every byte of text and need a valid-pair share of at
					// least 0.25 for some Cyrillic table; otherwise, or for the Alt outcome,
					// windows-1252 is used.
					switch (DetectCyrillicEncoding(bytes, bytes.Length, 0.25))
					{
						case CyrillicEncoding.Windows1251:
							encoding = Encoding.GetEncoding("windows-1251");

							break;
						case CyrillicEncoding.Koi8R:
							encoding = Encoding.GetEncoding("koi8-r");
							break;
						case CyrillicEncoding.Foreign:
						case CyrillicEncoding.Alt:
							//  Alt encodings or foreign encoding
							encoding = Encoding.GetEncoding("windows-1252");
							break;
					}
				}

				return encoding;
			}

			/// <summary>
			/// Compares lowercased buffer characters with the pattern, so the pattern must be
			/// lowercase; the scan stops at limit, capped at the buffer length.
			/// </summary>
			private static int IndexOf(string pattern, char[] bytes, int startIndex, int limit)
			{
				if (limit > bytes.Length)
					limit = bytes.Length;
				for (int i = startIndex; i < limit; i++)
					if (char.ToLower(bytes[i]) == pattern[0])
					{
						int j = 1;
						for (; j < pattern.Length; j++)
							if (char.ToLower(bytes[i + j]) != pattern[j])
								break;
						if (j == pattern.Length)
							return i;
					}
				return -1;
			}

			char CurrentChar { get { return innerBuffer[bufferPosition]; } }

			/// <summary>
			/// Advances the lookahead; when the buffer is used up it refills, and at end of stream
			/// writes '\0' at position 0 as the end sentinel.
			/// </summary>
			private void ReadChar()
			{
				bufferPosition++;
				if (bufferPosition == bufferLength)
				{
					bufferLength = reader.Read(innerBuffer, 0, innerBuffer.Length);
					bufferPosition = 0;
					if (bufferLength == 0)
						innerBuffer[bufferPosition] = '\x0';
				}
			}

			/// <summary>
			/// Collects at most 20 letters or digits, leaving the first other character as
			/// CurrentChar for the caller to inspect.
			/// </summary>
			private string ReadEntityName()
			{
				stringBuilder.Clear();
				while (char.IsLetterOrDigit(CurrentChar) && stringBuilder.Length < MaxEntityNameLength)
				{
					stringBuilder.Append(CurrentChar);
					ReadChar();
				}
				return stringBuilder.ToString();
			}

			private void WriteString(string stringValue, char[] buffer, ref int index)
			{
				stringValue.CopyTo(0, buffer, index, stringValue.Length);
				index += stringValue.Length;
			}

			/// <summary>
			/// Copies characters until count is reached or the '\0' sentinel appears. In XML mode
			/// "&amp;#" is passed through unchanged, "&amp;name;" with a known name becomes
			/// "&amp;#" plus its code plus ";", and any other '&amp;' becomes "&amp;amp;" followed
			/// by the name read, so "&amp;foo;" turns into "&amp;amp;foo;" with ';' copied next.
			/// </summary>
			public override int Read(char[] buffer, int index, int count)
			{
				int initialIndex = index;
				while (index < initialIndex + count)
				{
					if (CurrentChar == '\x0')
						break;
					if (isXml && CurrentChar == '&')
					{
						// Reserves room for the longest unrecognized expansion, "&amp;" plus 20
						// name characters (25), and stops early otherwise; the '&' stays current
						// for the next call.
						if (initialIndex + count - index < "&amp;".Length + MaxEntityNameLength)
							break;
						ReadChar();
						if (CurrentChar == '#')
						{
							buffer[index++] = '&';
							buffer[index++] = CurrentChar;
							ReadChar();
						}
						else
						{
							bool entityRecognized = false;
							string entityName = ReadEntityName();
							if (CurrentChar == ';')
							{
								string entityCode;
								// ReadChar consumes the ';' only in this branch; for unknown names
								// it stays in the input and is copied as an ordinary character.
								if (HtmlSchema.entities.TryGetValue(entityName, out entityCode))
								{
									ReadChar();
									WriteString("&#", buffer, ref index);
									WriteString(entityCode, buffer, ref index);
									WriteString(";", buffer, ref index);
									entityRecognized = true;
								}
							}
							if (!entityRecognized)
							{
								WriteString("&amp;", buffer, ref index);
								WriteString(entityName, buffer, ref index);
							}
						}
					}
					else
					{
						buffer[index++] = CurrentChar;
						ReadChar();
					}
				}
				return index - initialIndex;
			}

			/// <summary>
			/// Drains Read through a 4096-character buffer, whose size always leaves the
			/// 25-character entity reserve available.
			/// </summary>
			public override string ReadToEnd()
			{
				StringBuilder builder = new StringBuilder();
				char[] buffer = new char[4096];
				while (true)
				{
					int charCount = Read(buffer, 0, buffer.Length);
					if (charCount == 0)
						break;
					for (int i = 0; i < charCount; i++)
						builder.Append(buffer[i]);
				}
				return builder.ToString();
			}
		}

		/// <summary>
		/// known means the pair was already recorded in the caller's seen-mask, so it is not
		/// counted again.
		/// </summary>
		enum CharCombinationStatus
		{
			known,
			valid,
			invalid
		}

		enum CyrillicEncoding
		{
			Foreign,
			Alt,
			Windows1251,
			Koi8R
		}

		/// <summary>
		/// Shifts values from 224 down by 48 before keeping 5 bits, e.g. 224 becomes 176, and 176
		/// &amp; 31 gives 16.
		/// </summary>
		private static int alt2num(int a)
		{
			if (a >= 224)
				a -= 48;
			return a & 31;
		}

		/// <summary>
		/// Maps the low 5 bits of the byte through koi2NumMap.
		/// </summary>
		private static int koi2num(int a)
		{
			return koi2NumMap[a & 31];
		}

		// Bit mask for valid letter coombinations. Bytes are (second letter) x (first letter)
		static int[] combinationInfo = new int[]
		{
			0xff, 0xff, 0xff, 0xc7, 0xfe, 0xbe, 0xf7, 0xfb, 0xfd, 0xbf, 0xf7, 0xf9, 0xfc, 0xbe, 0xf1, 0x80,
			0xff, 0xff, 0xf7, 0xbb, 0xff, 0xff, 0xff, 0xcf, 0xde, 0xbf, 0xd1, 0x08, 0xff, 0xbf, 0xf1, 0xbf,
			0xff, 0xff, 0xff, 0xc7, 0x1d, 0x3f, 0x7f, 0x81, 0xa7, 0xb6, 0xf2, 0x82, 0xff, 0xff, 0x75, 0xdb,
			0xfc, 0xbf, 0xd7, 0x9d, 0xff, 0xae, 0xfb, 0xdf, 0xff, 0xff, 0xff, 0xc7, 0x84, 0xb7, 0xf3, 0x9f,
			0xff, 0xff, 0xff, 0xdb, 0xff, 0xbf, 0xff, 0xff, 0xfd, 0xbf, 0xff, 0xff, 0xff, 0xff, 0xe7, 0xc7,
			0x84, 0x9e, 0xf0, 0x12, 0xbc, 0xbf, 0xf0, 0x84, 0xa4, 0xba, 0x10, 0x10, 0xa4, 0xbe, 0xb8, 0x88,
			0xac, 0xbf, 0xf7, 0x0a, 0x84, 0x86, 0x90, 0x08, 0x04, 0x00, 0x00, 0x03, 0x7f, 0xfd, 0xf7, 0xc1,
			0x7d, 0xae, 0x6f, 0xcb, 0x15, 0x3d, 0xfc, 0x00, 0x7f, 0x7d, 0xe7, 0xc2, 0x7f, 0xfd, 0xf7, 0xc3
		};

		private static int[] koi2NumMap = new int[] { 30, 0, 1, 22, 4, 5, 20, 3, 21, 8, 9, 10, 11, 12, 13, 14, 15, 31, 16, 17, 18, 19, 6, 2, 28, 27, 7, 24, 29, 25, 23, 26 };

		/// <summary>
		/// Row ii holds 32 bits for c1 across four ints and jj picks the bit for c2; for c1 2 and
		/// c2 10, ii is 8 + 1 = 9 and jj is 0x80 &gt;&gt; 2 = 0x20. A non-null mask starts at 0xff,
		/// a cleared bit marks a pair already seen, and each pair is cleared on its first visit.
		/// </summary>
		private static CharCombinationStatus checkCharCombination(int c1, int c2, int[] charCombination)
		{
			int ii = (c1 << 2) + (c2 >> 3);
			int jj = 0x80 >> (c2 & 7);
			if (charCombination != null)
			{
				if ((charCombination[ii] & jj) == 0)
					return CharCombinationStatus.known;
				charCombination[ii] &= ~jj;
			}
			if ((combinationInfo[ii] & jj) != 0)
				return CharCombinationStatus.valid;
			return CharCombinationStatus.invalid;
		}

		/// <summary>
		/// Walks adjacent byte pairs, tallying valid and invalid pairs per table until the text
		/// ends or any total reaches maxTotalCheckCount. The first pair uses c1 0, which falls
		/// outside every tested range.
		/// </summary>
		private static CyrillicEncoding DetectCyrillicEncoding(byte[] text, int maxTotalCheckCount, double tolerance)
		{
			int[] altCombinations = new int[128];
			for (int i = 0; i < 128; i++)
				altCombinations[i] = 0xff;
			int[] koiCombinations = new int[128];
			for (int i = 0; i < 128; i++)
				koiCombinations[i] = 0xff;

			int altInvalid, koiInvalid, winInvalid;
			int altTotal, koiTotal, winTotal;
			int position;
			int c2, c1;

			altInvalid = winInvalid = koiInvalid = 0;
			altTotal = koiTotal = winTotal = 0;
			for (position = 0, c2 = 0; position < text.Length && altTotal < maxTotalCheckCount && winTotal < maxTotalCheckCount && koiTotal < maxTotalCheckCount; position++)
			{
				c1 = c2;
				c2 = text[position];
				// Only pairs where both bytes lie in 0x80–0xAF or 0xE0–0xEF are scored against the
				// Alt table.
				if (c1 >= 0x80 && c1 < 0xB0 || c1 >= 0xe0 && c1 < 0xf0)
				{
					if (c2 >= 0x80 && c2 < 0xB0 || c2 >= 0xe0 && c2 < 0xf0)
					{
						CharCombinationStatus status = checkCharCombination(alt2num(c1), alt2num(c2), altCombinations);
						if (status == CharCombinationStatus.invalid)
						{
							altInvalid++;
							altTotal++;
						}
						else if (status == CharCombinationStatus.valid)
						{
							altTotal++;
						}
					}
				}
				// Pairs of bytes at or above 0xC0 are scored twice: once through the low 5 bits
				// with a seen-mask, then through koi2num with no mask.
				if ((c1 >= 0xc0) && (c2 >= 0xc0))
				{
					CharCombinationStatus winStatus = checkCharCombination(c1 & 31, c2 & 31, koiCombinations);
					if (winStatus == CharCombinationStatus.invalid)
					{
						winInvalid++;
						winTotal++;
					}
					else if (winStatus == CharCombinationStatus.valid)
					{
						winTotal++;
					}
					// A repeated pair skips the second lookup as well, so both of these tallies
					// ignore duplicates.
					if (winStatus != CharCombinationStatus.known)
					{
						winStatus = checkCharCombination(koi2num(c1), koi2num(c2), null);
						if (winStatus == CharCombinationStatus.invalid)
						{
							koiInvalid++;
							koiTotal++;
						}
						else if (winStatus == CharCombinationStatus.valid)
						{
							koiTotal++;
						}
					}
				}
			}

			// Each weight is the valid share of counted pairs, or 0 when none were counted; 8
			// counted with 2 invalid gives 0.75.
			double altTotalWeight = altTotal == 0 ? 0 : ((double)(altTotal - altInvalid) / altTotal);
			double koiTotalWeight = winTotal == 0 ? 0 : ((double)(winTotal - winInvalid) / winTotal);
			double winTotalWeight = koiTotal == 0 ? 0 : ((double)(koiTotal - koiInvalid) / koiTotal);

			// No cyrillic encoding reaches the tolerance
			if (altTotalWeight < tolerance && koiTotalWeight < tolerance && winTotalWeight < tolerance)
				return CyrillicEncoding.Foreign;

			// Ties go to the earlier branch: Alt wins when equal to both others, and Windows1251
			// wins a tie with Koi8R.
			if (altTotalWeight >= koiTotalWeight && altTotalWeight >= winTotalWeight)
				return CyrillicEncoding.Alt;
			else if (koiTotalWeight >= winTotalWeight)
				return CyrillicEncoding.Windows1251;
			else
				return CyrillicEncoding.Koi8R;
		}
	}

}
