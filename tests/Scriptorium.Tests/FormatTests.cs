/*
 * Builds small EPUB, FB2, TXT, MOBI and ZIP books in memory, writes them to disk through HostRun
 * and imports them with host commands. It then checks the folder each import leaves in the
 * library: its key, BookManifest.json, BookMetadata.json, BookLayout.json, section files, images,
 * and the HTML that NcxReader makes of the table of contents. Each Run call answers once per
 * command, in command order, so the tests index answers by the position of the command that gave
 * them. A "$name = " command keeps its result for later commands. The last few facts call helper
 * classes directly: mimetype guessing, genre mapping, zipped containers, path confinement and
 * entity decoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Scriptorium.Tests
{
	public class FormatTests
	{
		// windows-1251 and windows-1252 books
		static FormatTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

		// Tiny books, made byte by byte: each holds just what its import job reads.
		internal static class Books
		{
			/// <summary>
			/// Base64 picture used as the cover of every generated book; importers' output is
			/// compared with its decoded bytes byte for byte.
			/// </summary>
			internal const string Png1x1 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";

			/// <summary>
			/// Builds a ZIP in memory with the entries in the given order. "mimetype" is stored
			/// without compression, as EPUB requires for that first entry, and every other entry is
			/// deflated.
			/// </summary>
			internal static byte[] Zip(params (string name, byte[] data)[] entries)
			{
				var output = new MemoryStream();
				// leaveOpen is true so the MemoryStream survives disposing the archive; disposing
				// writes the central directory, which is why ToArray runs only after the using
				// block.
				using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
					foreach (var (name, data) in entries)
						using (var stream = zip.CreateEntry(name, name == "mimetype" ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open())
							stream.Write(data);
				return output.ToArray();
			}

			static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

			/// <summary>
			/// Chapter template: {0} is the title and {1} the body. The stylesheet link climbs one
			/// level because chapters live in OEBPS/text and the stylesheet in OEBPS.
			/// </summary>
			const string Xhtml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>{0}</title>"
				+ "<link rel=\"stylesheet\" type=\"text/css\" href=\"../style.css\"/></head><body>{1}</body></html>";

			// EPUB 2 with an NCX, or EPUB 3 with a navigation document and no NCX.
			internal static byte[] Epub(bool epub3)
			{
				// The package document differs by version. EPUB 2 names its cover through a cover
				// meta and its NCX through the spine's toc attribute. EPUB 3 marks the cover item
				// with properties="cover-image" and lists a nav item instead of an NCX. The series
				// comes from a calibre:series meta.
				string opf = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"" + (epub3 ? "3.0" : "2.0") + "\" unique-identifier=\"uid\">"
					+ "<metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:opf=\"http://www.idpf.org/2007/opf\">"
					+ "<dc:title>Tiny EPUB</dc:title><dc:creator opf:role=\"aut\">Jane Doe</dc:creator><dc:language>en</dc:language>"
					+ "<dc:identifier id=\"uid\">tiny-1</dc:identifier><dc:subject>sf_space</dc:subject><dc:date>2001-02-03</dc:date><meta name=\"calibre:series\" content=\"The Night Circus\"/>"
					+ (epub3 ? "<meta property=\"dcterms:modified\">2020-01-01T00:00:00Z</meta>" : "<meta name=\"cover\" content=\"cover-img\"/>") + "</metadata><manifest>"
					+ (epub3 ? "<item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/>" : "<item id=\"ncx\" href=\"toc.ncx\" media-type=\"application/x-dtbncx+xml\"/>")
					+ "<item id=\"c1\" href=\"text/ch1.xhtml\" media-type=\"application/xhtml+xml\"/><item id=\"c2\" href=\"text/ch2.xhtml\" media-type=\"application/xhtml+xml\"/>"
					+ "<item id=\"css\" href=\"style.css\" media-type=\"text/css\"/><item id=\"cover-img\" href=\"images/cover.png\" media-type=\"image/png\"" + (epub3 ? " properties=\"cover-image\"" : "") + "/>"
					+ "</manifest><spine" + (epub3 ? "" : " toc=\"ncx\"") + "><itemref idref=\"c1\"/><itemref idref=\"c2\"/></spine></package>";
				// The second nav point targets ch2.xhtml#sec, the id on chapter two's heading, so
				// a converter must carry fragments over into its merged section.
				string ncx = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE ncx PUBLIC \"-//NISO//DTD ncx 2005-1//EN\" \"http://www.daisy.org/z3986/2005/ncx-2005-1.dtd\">\n"
					+ "<ncx xmlns=\"http://www.daisy.org/z3986/2005/ncx/\" version=\"2005-1\"><head><meta name=\"dtb:uid\" content=\"tiny-1\"/></head><docTitle><text>Tiny EPUB</text></docTitle><navMap>"
					+ "<navPoint id=\"n1\" playOrder=\"1\"><navLabel><text>Chapter One</text></navLabel><content src=\"text/ch1.xhtml\"/></navPoint>"
					+ "<navPoint id=\"n2\" playOrder=\"2\"><navLabel><text>Chapter Two</text></navLabel><content src=\"text/ch2.xhtml#sec\"/></navPoint></navMap></ncx>";
				// Lists only chapter one; the EPUB 3 book still ends up without a table of
				// contents, as the EPUB test checks.
				string nav = string.Format(Xhtml, "Contents", "<nav xmlns:epub=\"http://www.idpf.org/2007/ops\" epub:type=\"toc\"><ol><li><a href=\"text/ch1.xhtml\">Chapter One</a></li></ol></nav>");
				// Chapter one holds named entities, two links into chapter two (one with a
				// fragment, one without) and an img. Chapter two holds an onclick handler and an
				// SVG image reached by xlink:href. Together they exercise each way of pointing at
				// the cover and each link form.
				return Zip(("mimetype", Utf8("application/epub+zip")),
					("META-INF/container.xml", Utf8("<?xml version=\"1.0\"?>\n<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles>"
						+ "<rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>")),
					("OEBPS/content.opf", Utf8(opf)),
					(epub3 ? "OEBPS/nav.xhtml" : "OEBPS/toc.ncx", Utf8(epub3 ? nav : ncx)),
					("OEBPS/text/ch1.xhtml", Utf8(string.Format(Xhtml, "One", "<h1>Chapter One</h1><p>Tom&nbsp;&amp;&mdash;Jerry <a href=\"ch2.xhtml#sec\">on</a> <a href=\"ch2.xhtml\">two</a></p><p><img src=\"../images/cover.png\" alt=\"c\"/></p>"))),
					("OEBPS/text/ch2.xhtml", Utf8(string.Format(Xhtml, "Two", "<h1 id=\"sec\">Chapter Two</h1><p onclick=\"alert(1)\">End.</p>"
						+ "<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" viewBox=\"0 0 1 1\"><image width=\"1\" height=\"1\" xlink:href=\"../images/cover.png\"/></svg>"))),
					("OEBPS/style.css", Utf8("p { text-indent: 1em; }")),
					("OEBPS/images/cover.png", Convert.FromBase64String(Png1x1)));
			}

			// An FB2 with two authors (one by nickname only), a series, a cover, a note and an outside link.
			internal static byte[] Fb2(string encoding = "utf-8", string genre = "sf_space")
			{
				// The XML declaration names the same encoding that encodes the bytes below, so the
				// windows-1251 copy decodes to the same text as the UTF-8 one. The escaped title,
				// the quotes and backslash in the annotation, and the &amp; in the outer link each
				// test decoding or JSON escaping. The cover reference #cover.png matches the
				// binary id.
				string text = "<?xml version=\"1.0\" encoding=\"" + encoding + "\"?>\n<FictionBook xmlns=\"http://www.gribuser.ru/xml/fictionbook/2.0\" xmlns:l=\"http://www.w3.org/1999/xlink\">"
					+ "<description><title-info><genre>" + genre + "</genre><author><first-name>Иван</first-name><last-name>Петров</last-name></author><author><nickname>Anon</nickname></author>"
					+ "<book-title>Маленькая &lt;книга&gt;</book-title><annotation><p>Про \"кавычки\" и \\ слэш.</p></annotation><coverpage><image l:href=\"#cover.png\"/></coverpage>"
					+ "<date value=\"2001-02-03\">2001</date><lang>ru</lang><sequence name=\"Серия\" number=\"2\"/></title-info></description>"
					+ "<body><title><p>Маленькая книга</p></title><section id=\"s1\"><title><p>Глава 1</p></title>"
					+ "<p>Текст<a l:href=\"#n1\" type=\"note\">1</a> и <a l:href=\"http://example.com/?a=1&amp;b=2\">ссылка</a>.</p></section>"
					+ "<section id=\"s2\"><title><p>Глава 2</p></title><annotation><p>О главе.</p></annotation><p>Конец.</p></section></body>"
					+ "<body name=\"notes\"><section id=\"n1\"><title><p>1</p></title><p>Сноска.</p></section></body>"
					+ "<binary id=\"cover.png\" content-type=\"image/png\">" + Png1x1 + "</binary></FictionBook>";
				return Encoding.GetEncoding(encoding).GetBytes(text);
			}

			/// <summary>
			/// The two leading spaces, the Cyrillic middle line and the last line give the 15 + 56
			/// + 9 = 80 characters the TXT test expects.
			/// </summary>
			internal const string TxtText = "  Indented line\nПривет, мир! Съешь же ещё этих мягких французских булок.\nLast line\n";

			// PalmDOC compression: back references of 3 to 10 bytes, space plus letter pairs, literals.
			static byte[] PalmDoc(byte[] s)
			{
				var o = new List<byte>();
				for (int i = 0; i < s.Length;)
				{
					int length = 0, distance = 0;
					for (int d = 1; d <= Math.Min(i, 2047); d++)
					{
						int l = 0;
						while (l < 10 && i + l < s.Length && s[i + l - d] == s[i + l]) l++;
						if (l > length) { length = l; distance = d; }
					}
					// A back reference sets the top bit, so its first byte is 0x80–0xBF: distance
					// 5 and length 4 give 0x8000 | 5 << 3 | 1 = 0x8029, written as 0x80 0x29.
					// Otherwise a space followed by a byte in 0x40–0x7F becomes that byte XOR
					// 0x80. Bytes 0 and 9–0x7F are copied as they are. Any other byte gets a count
					// byte of 1 first, since 1–8 and 0x80 and above would read as commands.
					if (length >= 3) { int v = 0x8000 | distance << 3 | length - 3; o.Add((byte)(v >> 8)); o.Add((byte)v); i += length; }
					else if (s[i] == ' ' && i + 1 < s.Length && s[i + 1] >= 0x40 && s[i + 1] < 0x80) { o.Add((byte)(s[i + 1] ^ 0x80)); i += 2; }
					else if (s[i] == 0 || s[i] >= 9 && s[i] < 0x80) o.Add(s[i++]);
					else { o.Add(1); o.Add(s[i++]); }
				}
				return o.ToArray();
			}

			/// <summary>
			/// Writes v big-endian into size bytes at offset at, keeping only the low bytes: Put(b,
			/// 0, 4096, 2) writes 0x10 0x00, and -1 with the default size writes four 0xFF bytes.
			/// </summary>
			static void Put(byte[] b, int at, long v, int size = 4) { for (int i = 0; i < size; i++) b[at + i] = (byte)(v >> 8 * (size - 1 - i)); }
			/// <summary>
			/// Forward variable-width integer: seven bits per byte, with the high bit marking the
			/// last byte, in at most two bytes, so values up to 16383 fit. For example, 300 becomes
			/// 0x02 0xAC.
			/// </summary>
			static byte[] Vwi(int v) => v < 128 ? new[] { (byte)(v | 0x80) } : new[] { (byte)(v >> 7), (byte)(v & 0x7F | 0x80) };
			static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

			// A MOBI 6 book: PalmDOC text with two chapters, an NCX index (header, entries, labels), a PNG cover, EOF.
			internal static byte[] Mobi(int codepage = 65001, int crypto = 0)
			{
				// Code page 65001 is UTF-8; any other code page needs the provider registered in
				// the static constructor.
				Encoding encoding = codepage == 65001 ? Encoding.UTF8 : Encoding.GetEncoding(codepage);
				byte[] text = encoding.GetBytes("<html><head><guide></guide></head><body><h2>Chapter One</h2><p>Tom &amp; Jerry<br>at the café</p>"
					+ "<mbp:pagebreak/><h2>Chapter Two</h2><p>Picture: <img recindex=\"00001\"></p></body></html>");
				// Byte offsets of the two headings in the uncompressed text, stored in the NCX
				// entries. The first is 40, the length of
				// "<html><head><guide></guide></head><body>".
				int[] positions = { IndexOf(text, "<h2>Chapter One"), IndexOf(text, "<h2>Chapter Two") };
				// The code-page title carries é, so the importer has to decode the name with the
				// book's code page.
				byte[] title = encoding.GetBytes(codepage == 65001 ? "Tiny MOBI" : "Tiny café");

				var exth = new MemoryStream();
				// Each EXTH record is a 4-byte type, then a 4-byte length that counts its own
				// 8-byte head, then the data.
				void Exth(int type, byte[] data) { var r = new byte[8]; Put(r, 0, type); Put(r, 4, 8 + data.Length); exth.Write(r); exth.Write(data); }
				// Types 100, 105 and 201 carry the author, the subject and the cover offset; 201
				// with zero points the cover at the first image record.
				Exth(100, encoding.GetBytes("Jane Doe"));
				Exth(105, Ascii("sf_space"));
				var zero = new byte[4];
				Exth(201, zero);
				byte[] exthBody = exth.ToArray();
				// The EXTH block is 12 header bytes plus the records: 12 + 16 + 16 + 12 = 56 for
				// the UTF-8 book, already a multiple of four.
				int exthLength = 12 + exthBody.Length;
				// Record 0 holds the 16-byte PalmDOC header, the 0xE8-byte MOBI header, the EXTH
				// block rounded up to four bytes (+ binds before &), the title and two spare
				// bytes: 16 + 232 + 56 + 9 + 2 = 315 bytes here.
				var rec0 = new byte[0x10 + 0xE8 + (exthLength + 3 & ~3) + title.Length + 2];
				// PalmDOC header: compression 2, the text length, one text record of at most 4096
				// bytes, and the encryption type, which the locked book sets to 2.
				Put(rec0, 0, 2, 2); Put(rec0, 4, text.Length); Put(rec0, 8, 1, 2); Put(rec0, 10, 4096, 2); Put(rec0, 12, crypto, 2);
				Ascii("MOBI").CopyTo(rec0, 0x10);
				// MOBI header from 0x10: its length, type 2, the text code page, a unique id and
				// version 6. The index fields from 0x28 to 0x4C are set to -1.
				Put(rec0, 0x14, 0xE8); Put(rec0, 0x18, 2); Put(rec0, 0x1C, codepage); Put(rec0, 0x20, 12345); Put(rec0, 0x24, 6);
				for (int at = 0x28; at <= 0x4C; at += 4) Put(rec0, at, -1);
				// 0x50 names record 2 as the first after the text. 0x54 and 0x58 give the title's
				// offset from the start of record 0 (0xF8 plus the padded EXTH, 304 here) and its
				// length.
				Put(rec0, 0x50, 2); Put(rec0, 0x54, 0xF8 + (exthLength + 3 & ~3)); Put(rec0, 0x58, title.Length); Put(rec0, 0x5C, 9);
				// 0x6C names record 5, the PNG in the list below, as the first image. 0x80 flags
				// that an EXTH block follows, and 0xF4 names record 2, the index header, as the
				// NCX index.
				Put(rec0, 0x68, 6); Put(rec0, 0x6C, 5); Put(rec0, 0x80, 0x40); Put(rec0, 0xA4, -1); Put(rec0, 0xA8, -1); Put(rec0, 0xF4, 2);
				// EXTH header: magic, total length and a record count of 3, matching the three
				// Exth calls.
				Ascii("EXTH").CopyTo(rec0, 0xF8); Put(rec0, 0xFC, exthLength); Put(rec0, 0x100, 3); exthBody.CopyTo(rec0, 0x104);
				title.CopyTo(rec0, 0xF8 + (exthLength + 3 & ~3));

				// NCX: the index header with its tag table, one record of entries, and the labels (CTOC).
				var indexHeader = new byte[0xC0 + 32];
				// The value 1 at 0x18 and at 0x34 matches the one entries record and the one label
				// record that follow. 0x1C repeats the code page so labels decode like the text.
				Ascii("INDX").CopyTo(indexHeader, 0); Put(indexHeader, 4, 0xC0); Put(indexHeader, 0x18, 1); Put(indexHeader, 0x1C, codepage); Put(indexHeader, 0x34, 1);
				Ascii("TAGX").CopyTo(indexHeader, 0xC0); Put(indexHeader, 0xC4, 32); Put(indexHeader, 0xC8, 1);
				// Tag table, four bytes per tag (tag, value count, mask, end flag). Tags 1–4 take
				// masks 1, 2, 4 and 8, so an entry's control byte 0x0F says all four follow, and 0
				// 0 0 1 ends the table. Its 12-byte head plus these 20 bytes give the length 32
				// written above.
				new byte[] { 1, 1, 1, 0, 2, 1, 2, 0, 3, 1, 4, 0, 4, 1, 8, 0, 0, 0, 0, 1 }.CopyTo(indexHeader, 0xCC);
				var ctoc = new MemoryStream();
				var entries = new MemoryStream();
				var offsets = new List<int>();
				string[] labels = { "Chapter One", codepage == 65001 ? "Chapter Two" : "Chapter Two, café" };
				for (int i = 0; i < 2; i++)
				{
					// Label offsets are positions in the CTOC record: 0 for the first label, and 1
					// + 11 = 12 for the second, after "Chapter One" and its length byte.
					int labelOffset = (int)ctoc.Length;
					ctoc.Write(Vwi(encoding.GetByteCount(labels[i]))); ctoc.Write(encoding.GetBytes(labels[i]));
					// Entry offsets count from the start of the entries record, whose own header
					// takes 0xC0 bytes.
					offsets.Add(0xC0 + (int)entries.Length);
					// An entry is a one-byte name length, the name "0" or "1", and the control
					// byte. Then come the position, length 10, label offset and depth 0, as
					// variable-width integers in tag order.
					entries.Write(new byte[] { 1, (byte)('0' + i), 0x0F });
					entries.Write(Vwi(positions[i])); entries.Write(Vwi(10)); entries.Write(Vwi(labelOffset)); entries.Write(Vwi(0));
				}
				var indexData = new MemoryStream();
				var dataHeader = new byte[0xC0];
				// 0x14 holds where IDXT starts, right after the entries, and 0x18 holds the entry
				// count of 2.
				Ascii("INDX").CopyTo(dataHeader, 0); Put(dataHeader, 4, 0xC0); Put(dataHeader, 0x14, 0xC0 + (int)entries.Length); Put(dataHeader, 0x18, 2);
				indexData.Write(dataHeader); indexData.Write(entries.ToArray()); indexData.Write(Ascii("IDXT"));
				// IDXT lists each entry's offset as two big-endian bytes.
				foreach (int offset in offsets) { var b = new byte[2]; Put(b, 0, offset, 2); indexData.Write(b); }

				// Record order fixes the numbers written into record 0: text at 1, index header at
				// 2, entries at 3, labels at 4, the PNG at 5, then the end-of-file record.
				var records = new List<byte[]> { rec0, PalmDoc(text), indexHeader, indexData.ToArray(), ctoc.ToArray(), Convert.FromBase64String(Png1x1), new byte[] { 0xE9, 0x8E, 0x0D, 0x0A } };
				// PDB header: 78 fixed bytes, eight per record (offset, then attributes and id)
				// and two spare bytes, so 78 + 56 + 2 = 136 for the seven records.
				var header = new byte[78 + 8 * records.Count + 2];
				Ascii("Tiny_MOBI").CopyTo(header, 0);
				Ascii("BOOKMOBI").CopyTo(header, 60);
				Put(header, 76, records.Count, 2);
				var file = new MemoryStream();
				int position = header.Length;
				// Each record's offset is the running sum of the header and the records before it;
				// ids run 0, 2, 4 and so on.
				for (int i = 0; i < records.Count; i++) { Put(header, 78 + 8 * i, position); Put(header, 82 + 8 * i, 2 * i); position += records[i].Length; }
				file.Write(header);
				foreach (var record in records) file.Write(record);
				return file.ToArray();
			}

			/// <summary>
			/// Scans for the first occurrence of the ASCII pattern; the pattern has to be present,
			/// since the loop has no other exit.
			/// </summary>
			static int IndexOf(byte[] data, string what) { byte[] w = Ascii(what); for (int i = 0; ; i++) if (data.AsSpan(i).StartsWith(w)) return i; }

			// A noisy JPEG of about 100 KB: far above a cover's 20 KB limit.
			internal static byte[] BigJpeg()
			{
				// A fixed seed gives the same noise on every run, so the file and the shrunk cover
				// sizes asserted later stay stable. Random pixels compress badly, which keeps the
				// JPEG large.
				var random = new Random(7);
				var pixels = new byte[400 * 300 * 3];
				random.NextBytes(pixels);
				var output = new MemoryStream();
				new StbImageWriteSharp.ImageWriter().WriteJpg(pixels, 400, 300, StbImageWriteSharp.ColorComponents.RedGreenBlue, output, 90);
				return output.ToArray();
			}
		}

		/// <summary>
		/// Host command that imports a local file; its answer is the new book's key, which is also
		/// its folder name in the library.
		/// </summary>
		static string Import(string file) => "CardTree2.DownloadBookAsync null file:" + file + " null $tree $lib $cache";

		// What each command answered, a string without its quotes.
		static List<string> Unquoted(HostRun run) => run.Answers.Select(answer => answer?.Trim('"')).ToList();

		static JsonElement Json(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

		static string[] Strings(JsonElement array) => array.EnumerateArray().Select(item => item.GetString()).ToArray();

		// Every entry of a table of contents, as NcxReader gives it to the reader: its label and target.
		static List<(string label, string target)> TocEntries(string html) =>
			Regex.Matches(html, "title='([^']*)'>([^<]*)<").Select(match => (match.Groups[2].Value, match.Groups[1].Value)).ToList();

		/// <summary>
		/// Every target must carry '#id': the part before it is read from the book folder and must
		/// contain that id. A target without '#' throws IndexOutOfRangeException instead of failing
		/// the assertion.
		/// </summary>
		static void AssertTargetsExist(string folder, IEnumerable<(string label, string target)> entries)
		{
			foreach (var (label, target) in entries)
			{
				string[] parts = target.Split('#');
				Assert.Contains("id=\"" + parts[1] + "\"", File.ReadAllText(Path.Combine(folder, parts[0])));
			}
		}

		/// <summary>
		/// Names of the folders left in the library, sorted so they can be compared with an
		/// expected list.
		/// </summary>
		static string[] LeftInLibrary(HostRun run) => Directory.GetDirectories(run.Library).Select(Path.GetFileName).OrderBy(name => name).ToArray();

		[Fact]
		public void Epub_ImportsIntoItsMd5Folder_WithManifestLayoutSeriesAsWrittenAndATableOfContentsThatFindsItsIds()
		{
			var run = new HostRun();
			byte[] epub = Books.Epub(false);
			// Answers: 0 is the EPUB 2 key, 1 the HTML of its table of contents, and 2 the EPUB 3
			// key.
			run.Run("$k = " + Import(run.Write("tiny.epub", epub)), "NcxReader.LoadNcxAsync $lib $k \"TableOfContents.ncx\"", Import(run.Write("tiny3.epub", Books.Epub(true))));
			var answers = Unquoted(run);

			// The key is the lowercase hex MD5 of the imported file's bytes.
			Assert.Equal(Convert.ToHexString(MD5.HashData(epub)).ToLowerInvariant(), answers[0]);
			string folder = Path.Combine(run.Library, answers[0]);
			var manifest = Json(Path.Combine(folder, "BookManifest.json"));
			Assert.Equal("Tiny EPUB", manifest.GetProperty("title").GetString());
			Assert.Equal("Jane Doe", manifest.GetProperty("authors")[0].GetProperty("name").GetString());
			Assert.Equal(new[] { "sf_space" }, Strings(manifest.GetProperty("genres")));
			Assert.Equal("The Night Circus", manifest.GetProperty("series").GetString());
			// The series is copied into the card metadata as S as well.
			Assert.Equal("The Night Circus", Json(Path.Combine(folder, "BookMetadata.json")).GetProperty("S").GetString());
			// Both spine chapters are merged into the single section Section0.xhtml, which matches
			// the one character count checked below.
			Assert.Equal(new[] { "Section0.xhtml" }, Strings(manifest.GetProperty("sections")));
			// The cover keeps its place in the EPUB's own folder layout.
			Assert.EndsWith("/OEBPS/images/cover.png", manifest.GetProperty("coverPageImage").GetString());
			Assert.Equal(Convert.FromBase64String(Books.Png1x1), File.ReadAllBytes(Path.Combine(folder, "OEBPS", "images", "cover.png")));
			Assert.Equal(1, Json(Path.Combine(folder, "BookLayout.json")).GetProperty("sectionMeasures").GetProperty("characterCounts").GetArrayLength());
			string section = File.ReadAllText(Path.Combine(folder, "Section0.xhtml"));
			// The book's stylesheet is kept inline in the section.
			Assert.Contains("<style id=\"bbz-original-css\">", section);
			// &nbsp; and &mdash; become the characters U+00A0 and U+2014, while &amp; stays
			// escaped.
			Assert.Contains("Tom\u00A0&amp;\u2014Jerry", section);
			// The img and the SVG image both carry their picture as a data URI, one in a title
			// attribute and the other in an SVG desc.
			Assert.Contains("title=\"data:image/png;base64,", section);
			Assert.Contains("<desc>data:image/png;base64,", section);
			// Event handler attributes are removed.
			Assert.DoesNotContain("onclick", section);

			var toc = TocEntries(answers[1]);
			Assert.Equal(new[] { "Chapter One", "Chapter Two" }, toc.Select(entry => entry.label));
			// Both NCX entries, ch1.xhtml and ch2.xhtml#sec, must map to ids that exist in the
			// merged section.
			AssertTargetsExist(folder, toc);
			// Every rewritten internal link must point at an id in the section, including the one
			// that went to ch2.xhtml without a fragment.
			AssertTargetsExist(folder, Regex.Matches(section, "href=\"(Section[^\"]*)\"").Select(match => ("link", match.Groups[1].Value)));

			// EPUB 3: its navigation document is no NCX, so the book comes without a table of contents.
			var manifest3 = Json(Path.Combine(run.Library, answers[2], "BookManifest.json"));
			Assert.Equal(new[] { "Section0.xhtml" }, Strings(manifest3.GetProperty("sections")));
			Assert.EndsWith("/OEBPS/images/cover.png", manifest3.GetProperty("coverPageImage").GetString());
			Assert.False(manifest3.TryGetProperty("tableOfContents", out _));
		}

		[Fact]
		public void Fb2_PlainZippedAndWindows1251_GiveTheSameBook_WithNotesCoverGenresAndContents()
		{
			var run = new HostRun();
			// Answers: 0 is the UTF-8 key, 1 its table of contents, 2 the windows-1251 key, and 3
			// the zipped key.
			run.Run("$k = " + Import(run.Write("tiny.fb2", Books.Fb2())), "NcxReader.LoadNcxAsync $lib $k \"TableOfContents.ncx\"",
				Import(run.Write("tiny1251.fb2", Books.Fb2("windows-1251"))), Import(run.Write("tiny.fb2.zip", Books.Zip(("tiny.fb2", Books.Fb2())))));
			var answers = Unquoted(run);

			// All three imports must give the same book.
			foreach (string key in new[] { answers[0], answers[2], answers[3] })
			{
				string folder = Path.Combine(run.Library, key);
				var manifest = Json(Path.Combine(folder, "BookManifest.json"));
				// The escaped <книга> in the book title is decoded.
				Assert.Equal("Маленькая <книга>", manifest.GetProperty("title").GetString());
				Assert.Equal("ru", manifest.GetProperty("language").GetString());
				Assert.Equal("Серия", manifest.GetProperty("series").GetString());
				Assert.Equal("2", manifest.GetProperty("seriesNumber").GetString());
				// An author's name is the last name, and an author with only a nickname is named
				// by it.
				Assert.Equal(new[] { "Петров", "Anon" }, manifest.GetProperty("authors").EnumerateArray().Select(author => author.GetProperty("name").GetString()));
				// The annotation becomes HTML with its quotes and backslash intact, which needs
				// correct JSON escaping in the manifest.
				Assert.Equal("<center class=\"annotation\"><div class=\"p\">Про \"кавычки\" и \\ слэш.</div></center>", manifest.GetProperty("description").GetString());
				Assert.Equal(Convert.FromBase64String(Books.Png1x1), File.ReadAllBytes(Path.Combine(folder, "images", "cover.png")));
				var card = Json(Path.Combine(folder, "BookMetadata.json"));
				// The genre token is mapped to its unified name.
				Assert.Equal(new[] { "Фантастика/Космическая" }, Strings(card.GetProperty("G")));
				// Only the year is kept: the card's P timestamp falls on the first day of the
				// year, not on the day given in the date's value attribute.
				Assert.Equal(new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero), DateTimeOffset.FromUnixTimeMilliseconds(card.GetProperty("P").GetInt64()).Date);
				string section = File.ReadAllText(Path.Combine(folder, "Section0.xhtml"));
				// The note link is rewritten to the note's id in the merged section.
				Assert.Contains("href=\"Section0.xhtml#n1\"", section);
				// The outer link keeps its query, with & escaped as &amp;.
				Assert.Contains("href=\"http://example.com/?a=1&amp;b=2\"", section);
				// A chapter's annotation is kept in the text.
				Assert.Contains("О главе.", section);
			}
			var toc = TocEntries(answers[1]);
			// Labels in order: the body title, the two chapters, an empty label, then the note
			// "1".
			Assert.Equal(new[] { "Маленькая книга", "Глава 1", "Глава 2", "", "1" }, toc.Select(entry => entry.label));
			// Every target, the empty-labelled one included, must carry an id found in its file.
			AssertTargetsExist(Path.Combine(run.Library, answers[0]), toc);
		}

		[Fact]
		public void Txt_Utf8Windows1251AndZipped_GiveParagraphSectionsAndALayout()
		{
			var run = new HostRun();
			// The same text as UTF-8, as windows-1251, and zipped.
			run.Run(Import(run.Write("utf8.txt", Encoding.UTF8.GetBytes(Books.TxtText))),
				Import(run.Write("cp1251.txt", Encoding.GetEncoding(1251).GetBytes(Books.TxtText))),
				Import(run.Write("zipped.zip", Books.Zip(("tiny.txt", Encoding.UTF8.GetBytes(Books.TxtText))))));

			foreach (string key in Unquoted(run).Take(3))
			{
				string folder = Path.Combine(run.Library, key);
				// Each line becomes a paragraph, leading spaces become no-break spaces, and the
				// newlines are dropped.
				Assert.Equal("<section><p>\u00A0\u00A0Indented line</p><p>Привет, мир! Съешь же ещё этих мягких французских булок.</p><p>Last line</p></section>",
					File.ReadAllText(Path.Combine(folder, "Section0.xhtml")));
				// 15 + 56 + 9 = 80: the characters of the three lines, without line breaks.
				Assert.Equal(80, Json(Path.Combine(folder, "BookLayout.json")).GetProperty("sectionMeasures").GetProperty("characterCounts")[0].GetInt32());
			}
		}

		[Fact]
		public void Mobi_PalmDocWithAnIndex_GivesTitleAuthorCoverAndContents_AndAnEncryptedOneIsRefused()
		{
			var run = new HostRun();
			// Answers: 0 is the UTF-8 key, 1 its contents, 2 the windows-1252 key, 3 its contents,
			// and 4 the encrypted book's refusal.
			run.Run("$k = " + Import(run.Write("tiny.mobi", Books.Mobi())), "NcxReader.LoadNcxAsync $lib $k \"TableOfContents.ncx\"",
				"$w = " + Import(run.Write("western.prc", Books.Mobi(1252))), "NcxReader.LoadNcxAsync $lib $w \"TableOfContents.ncx\"",
				Import(run.Write("locked.azw", Books.Mobi(crypto: 2))));
			var answers = Unquoted(run);

			string folder = Path.Combine(run.Library, answers[0]);
			var manifest = Json(Path.Combine(folder, "BookManifest.json"));
			Assert.Equal("Tiny MOBI", manifest.GetProperty("title").GetString());
			Assert.Equal("Jane Doe", manifest.GetProperty("authors")[0].GetProperty("name").GetString());
			Assert.Equal(new[] { "Section0.xhtml" }, Strings(manifest.GetProperty("sections")));
			// Cover offset 0 in EXTH 201 selects record 5, the first image, which is saved as
			// Images/image0.png.
			Assert.EndsWith("/Images/image0.png", manifest.GetProperty("coverPageImage").GetString());
			Assert.Equal(Convert.FromBase64String(Books.Png1x1), File.ReadAllBytes(Path.Combine(folder, "Images", "image0.png")));
			string section = File.ReadAllText(Path.Combine(folder, "Section0.xhtml"));
			// <br> is closed, the entity stays escaped, and mbp:pagebreak turns into a page-break
			// br.
			Assert.Contains("<p>Tom &amp; Jerry<br />at the café</p><br class=\"bbr-pagebreak\" />", section);
			var toc = TocEntries(answers[1]);
			Assert.Equal(new[] { "Chapter One", "Chapter Two" }, toc.Select(entry => entry.label));
			AssertTargetsExist(folder, toc);

			string western = Path.Combine(run.Library, answers[2]);
			// The code page 1252 book decodes its title, text and label with that code page.
			Assert.Equal("Tiny café", Json(Path.Combine(western, "BookManifest.json")).GetProperty("title").GetString());
			Assert.Contains("at the café", File.ReadAllText(Path.Combine(western, "Section0.xhtml")));
			Assert.Equal("Chapter Two, café", System.Net.WebUtility.HtmlDecode(TocEntries(answers[3])[1].label));

			Assert.Equal("library_bookIsEncrypted", answers[4]);
			// Three folders remain: the two MOBI books and one other; the refused book leaves
			// none.
			Assert.Equal(3, LeftInLibrary(run).Length);
		}

		[Fact]
		public void Pdf_PlainAndZipped_GetTheFirstPageAsCover_AndTitleAndAuthorFromTheDocumentInfo()
		{
			var run = new HostRun();
			// The same PDF plain, zipped as inzip.zip, and zipped as named.pdf.zip.
			run.Run(Import(run.Write("tiny.pdf", HostRun.Pdf())), Import(run.Write("inzip.zip", Books.Zip(("tiny.pdf", HostRun.Pdf())))),
				Import(run.Write("named.pdf.zip", Books.Zip(("tiny.pdf", HostRun.Pdf())))));
			var answers = Unquoted(run);

			foreach (string key in answers.Take(3))
			{
				string folder = Path.Combine(run.Library, key);
				var manifest = Json(Path.Combine(folder, "BookManifest.json"));
				// Title and author come from the PDF's document info.
				Assert.Equal("Tiny PDF", manifest.GetProperty("title").GetString());
				Assert.Equal("Jane Doe", manifest.GetProperty("authors")[0].GetProperty("name").GetString());
				Assert.Equal(new[] { "PDF" }, Strings(manifest.GetProperty("sections")));
				// The first page is rendered as a 564 by 800 cover.
				var cover = StbImageSharp.ImageInfo.FromStream(File.OpenRead(Path.Combine(folder, "CoverImage.png"))).Value;
				Assert.Equal((564, 800), (cover.Width, cover.Height));
			}
			// The zip gives way to the PDF it held.
			Assert.Equal(new[] { "inzip.pdf" }, Directory.GetFiles(Path.Combine(run.Library, answers[1]), "*.*z*").Concat(Directory.GetFiles(Path.Combine(run.Library, answers[1]), "*.pdf")).Select(Path.GetFileName));
			// As with inzip.pdf above, the kept PDF takes the zip's name with .zip replaced by
			// .pdf. The *.*z* pattern would catch any zip left behind.
			Assert.Equal(new[] { "named.pdf.pdf" }, Directory.GetFiles(Path.Combine(run.Library, answers[2]), "*.*z*").Concat(Directory.GetFiles(Path.Combine(run.Library, answers[2]), "*.pdf")).Select(Path.GetFileName));
		}

		[Fact]
		public void ImportingTheSameFileAgain_KeepsTheBookWithItsMarks_AndLeavesNoWorkingFolder()
		{
			var run = new HostRun();
			string pdf = run.Write("tiny.pdf", HostRun.Pdf());
			// Answers: 0 is the key, 5 the key from importing the same file again, and 6 the
			// tree's item count.
			run.Run("$k = " + Import(pdf), "$c = $tree.GetDataItemFromKey $k", "$c.EnsureMarksLoadedAsync $tree [\"PDF\"]",
				"$c.CreateMark $tree \"PDF#1\" \"mark-yellow\" \"Hello\" \"my note\"", "$tree.SaveStateAsync \"test\"", Import(pdf), "$tree.GetDataItemsCount");
			var answers = Unquoted(run);

			// Importing the same bytes again gives the same key.
			Assert.Equal(answers[0], answers[5]);
			Assert.Equal("2", answers[6]);
			// The mark saved before the second import is still there.
			Assert.Contains("my note", File.ReadAllText(Path.Combine(run.Library, answers[0], "Marks.json")));
			// Besides the book, only the folder with that fixed name remains, so the second import
			// left no working folder.
			Assert.Equal(new[] { answers[0], "a36c8f7e4e0cb78250d10c94ee6daf71" }.OrderBy(name => name), LeftInLibrary(run));
		}

		[Fact]
		public void ReplacingTheCoverWithALargePicture_ShrinksItBelowTheLimit_AndASmallOneIsCopied()
		{
			var run = new HostRun();
			string big = run.Write("big.jpg", Books.BigJpeg()), small = run.Write("small.png", Convert.FromBase64String(Books.Png1x1));
			// Answers 2 to 4 are the three cover replacements: large JPEG, small PNG, then large
			// JPEG again.
			run.Run("$k = " + Import(run.Write("tiny.epub", Books.Epub(false))), "$c = $tree.GetDataItemFromKey $k",
				"$c.ReplaceCoverImageAsync $tree file:" + big, "$c.ReplaceCoverImageAsync $tree file:" + small, "$c.ReplaceCoverImageAsync $tree file:" + big);
			var answers = Unquoted(run);

			Assert.Equal(new[] { "true", "true", "true" }, answers.Skip(2).Take(3));
			string folder = Path.Combine(run.Library, answers[0]);
			byte[] cover = File.ReadAllBytes(Path.Combine(folder, "ExternalCover.jpg"));
			// The large picture is re-encoded to between 1000 bytes and the 20 KB limit.
			Assert.InRange(cover.Length, 1000, 20 * 1024);
			var picture = StbImageSharp.ImageResult.FromMemory(cover);
			// Scaled from 400 by 300 to 173 by 129, keeping the aspect ratio within a pixel.
			Assert.Equal((173, 129), (picture.Width, picture.Height));
			// The small PNG is copied byte for byte.
			Assert.Equal(File.ReadAllBytes(small), File.ReadAllBytes(Path.Combine(folder, "ExternalCover.png")));
			// Both cover files remain, and the card names the one set last.
			Assert.Equal("ExternalCover.jpg", Json(Path.Combine(folder, "BookMetadata.json")).GetProperty("I").GetString());
		}

		[Fact]
		public void AFileInNoKnownFormat_IsRefused_AndLeavesNothingBehind()
		{
			var run = new HostRun();
			// One file has an EPUB name but holds no zip; the other is a zip with no book inside.
			run.Run(Import(run.Write("junk.epub", Encoding.ASCII.GetBytes("this is not a book\n"))),
				Import(run.Write("nobook.zip", Books.Zip(("readme.md", Encoding.ASCII.GetBytes("no book here"))))));

			// The bad EPUB fails with the general error and the zip with the unknown-format one.
			Assert.Equal(new[] { "library_unspecifiedError", "library_unknownFormat" }, Unquoted(run).Take(2));
			Assert.Equal(new[] { "a36c8f7e4e0cb78250d10c94ee6daf71" }, LeftInLibrary(run));
		}

		[Fact]
		public void MimetypeFromFileName_SeesThroughAZip()
		{
			// A .zip name takes the mimetype of the inner extension, whatever that extension's
			// case.
			Assert.Equal("application/fb2+zip", BookFileHelper.GetMimetypeFromFileName("a.fb2.zip"));
			Assert.Equal("application/pdf+zip", BookFileHelper.GetMimetypeFromFileName("a.PDF.zip"));
			Assert.Equal("application/pdf", BookFileHelper.GetMimetypeFromFileName("a.pdf"));
			Assert.Equal("application/zip", BookFileHelper.GetMimetypeFromFileName("a.zip"));
			// A .prc name gives no mimetype, although the MOBI test still imports western.prc.
			Assert.Null(BookFileHelper.GetMimetypeFromFileName("a.prc"));
		}

		[Fact]
		public void GenreLookup_MapsTokensAndCatalogueNames_AndPassesOnANameWithoutALabel()
		{
			// Genre tokens and catalogue names both map to unified names; a name with no mapping
			// comes back unchanged.
			Assert.Equal("Фантастика/Космическая", GenreLookup.GetUnifiedGenre("sf_space"));
			Assert.Equal("Фантастика/Зарубежная", GenreLookup.GetUnifiedGenre("Зарубежная фантастика"));
			Assert.Equal("Классика/18 век", GenreLookup.GetUnifiedGenre("Литература 18 века"));
			Assert.Equal("Зарубежные боевики", GenreLookup.GetUnifiedGenre("Зарубежные боевики"));
			Assert.Equal("Зарубежное: Прочее", GenreLookup.GetUnifiedGenre("Зарубежное: Прочее"));
		}

		[Fact]
		public void ZippedContainer_KeepsItsStreamOpen_AfterTheZipReadersAreCollected()
		{
			// A zip with one text entry and one FB2 entry, opened as a zipped FB2 container.
			var container = new BookContainerZipped(new MemoryStream(Books.Zip(("a.txt", new byte[] { 65 }), ("b.fb2", new byte[] { 66 }))), BookFileHelper.mimeFb2Zip);
			Assert.Equal(new byte[] { 65 }, container.GetEntry("a.txt"));
			// Forces a collection and runs finalizers, so any zip reader no longer referenced is
			// finalized before the second read.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			// "*.fb2" matches by extension; a name that is absent gives null.
			Assert.Equal(new byte[] { 66 }, container.GetEntry("*.fb2"));
			Assert.Null(container.GetEntry("c.txt"));
		}

		[Fact]
		public void FilesOfABook_StayInsideItsFolder()
		{
			string root = Directory.CreateTempSubdirectory("scriptorium-").FullName;
			string inner = Directory.CreateDirectory(Path.Combine(root, "book")).FullName;
			var folder = Windows.Storage.StorageFolder.GetFolderFromPathAsync(inner).AsTask().Result;
			// Climbing above the root is clamped: two .. reach the root from OEBPS/text/, and the
			// third is dropped.
			Assert.Equal("images/x.png", BookFileHelper.CombinePaths("OEBPS/text/", "../../../images/x.png"));
			// A path leaving the folder is rejected with InvalidDataException, which Wait wraps in
			// AggregateException, and nothing is written beside the folder.
			var error = Assert.ThrowsAny<AggregateException>(() => BookFileHelper.CreateFileByPathAsync(folder, "images/../../evil.png", new byte[] { 1 }).Wait());
			Assert.IsType<InvalidDataException>(error.InnerException);
			Assert.False(File.Exists(Path.Combine(root, "evil.png")));
		}

		[Fact]
		public void XmlText_TurnsNamedEntitiesIntoCodes_AndKeepsAnUnknownOneWhole()
		{
			HtmlSchema.InitializeTables();
			// Named entities become numeric references (&nbsp; to &#160;, &amp; to &#38;, &lt; to
			// &#60;), and an unknown one is escaped so it survives as text.
			Assert.Equal("<p>a&#160;b &amp;bogus; &#38;&#60;</p>", ABookContainer.GetDecodedText(Encoding.UTF8.GetBytes("<p>a&nbsp;b &bogus; &amp;&lt;</p>"), true));
		}
	}
}
