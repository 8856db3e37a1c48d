using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Scriptorium.Tests
{
	// Starts the program as its user does: the host in host/, on a data folder of the test's own, with a script.
	public sealed class HostRun
	{
		public readonly string Data = Directory.CreateTempSubdirectory("scriptorium-").FullName;
		public readonly Dictionary<string, string> Environment = new Dictionary<string, string>();
		public string Output { get; private set; }

		public string Library => Path.Combine(Data, "LocalState", "library");

		public string Run(params string[] commands)
		{
			string script = Path.Combine(Data, "script.txt");
			File.WriteAllLines(script, commands);
			var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), script })
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = Data
			};
			start.Environment["SCRIPTORIUM_DATA"] = Data;
			start.Environment["SCRIPTORIUM_APPX"] = AppContext.BaseDirectory;
			foreach (var pair in Environment) start.Environment[pair.Key] = pair.Value;
			using Process process = Process.Start(start);
			var error = process.StandardError.ReadToEndAsync();
			Output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			if (process.ExitCode != 0) throw new Exception("host exited with " + process.ExitCode + "\n" + Output + error.Result);
			return Output;
		}

		// The lines the host printed for the result of each command, in order.
		public List<string> Results => Output.Split('\n').Where(line => line.StartsWith("= ")).Select(line => line.Substring(2)).ToList();

		// What the host answered to each command, in order: the value after "= ", the "! error" line, or null for none.
		public List<string> Answers
		{
			get
			{
				var answers = new List<string>();
				foreach (string line in Output.Split('\n'))
				{
					if (line.StartsWith("> ")) answers.Add(null);
					else if (answers.Count > 0 && answers[^1] == null && (line.StartsWith("= ") || line.StartsWith("! "))) answers[^1] = line.StartsWith("= ") ? line.Substring(2) : line;
				}
				return answers;
			}
		}

		// An EPUB of one chapter with the given title, author and body markup; padding adds a stored entry of that many
		// random bytes (a large source).
		public static byte[] Epub(string title, string author = "Ann Author", string body = null, int padding = 0)
		{
			var epub = new MemoryStream();
			using (var zip = new ZipArchive(epub, ZipArchiveMode.Create))
			{
				void Add(string name, byte[] data)
				{
					using Stream stream = zip.CreateEntry(name, CompressionLevel.NoCompression).Open();
					stream.Write(data);
				}
				void Text(string name, string text) => Add(name, Encoding.UTF8.GetBytes(text));
				Text("mimetype", "application/epub+zip");
				Text("META-INF/container.xml", "<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>");
				Text("content.opf", "<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"2.0\" unique-identifier=\"id\"><metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title>" + title + "</dc:title><dc:creator>" + author + "</dc:creator><dc:identifier id=\"id\">urn:x:" + title + "</dc:identifier></metadata>"
					+ "<manifest><item id=\"c1\" href=\"c1.xhtml\" media-type=\"application/xhtml+xml\"/></manifest><spine><itemref idref=\"c1\"/></spine></package>");
				Text("c1.xhtml", "<html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>One</title></head><body>" + (body ?? "<h1>One</h1><p>Some text of " + title + ".</p>") + "</body></html>");
				if (padding > 0)
				{
					byte[] noise = new byte[padding];
					new Random(padding).NextBytes(noise);
					Add("noise.bin", noise);
				}
			}
			return epub.ToArray();
		}

		// A PDF of two A5 pages of text in Helvetica, the second with the word "needle", with a title and an author in
		// its document info.
		public static byte[] Pdf()
		{
			var pdf = new MemoryStream();
			var document = new iTextSharp.text.Document(iTextSharp.text.PageSize.A5);
			iTextSharp.text.pdf.PdfWriter.GetInstance(document, pdf);
			document.AddTitle("Tiny PDF");
			document.AddAuthor("Jane Doe");
			document.Open();
			document.Add(new iTextSharp.text.Paragraph("Hello reading world.", iTextSharp.text.FontFactory.GetFont(iTextSharp.text.FontFactory.HELVETICA, 12)));
			document.Add(new iTextSharp.text.Paragraph("Second line here.", iTextSharp.text.FontFactory.GetFont(iTextSharp.text.FontFactory.HELVETICA, 12)));
			document.NewPage();
			document.Add(new iTextSharp.text.Paragraph("Page two has the needle word.", iTextSharp.text.FontFactory.GetFont(iTextSharp.text.FontFactory.HELVETICA, 11)));
			document.Close();
			return pdf.ToArray();
		}

		public string Write(string name, byte[] content)
		{
			string path = Path.Combine(Data, name);
			File.WriteAllBytes(path, content);
			return path;
		}
	}
}
