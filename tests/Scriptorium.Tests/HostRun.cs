using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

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

		// An EPUB of one chapter with the given title, author and body markup.
		public static byte[] Epub(string title, string author, string body)
		{
			var epub = new MemoryStream();
			using (var zip = new ZipArchive(epub, ZipArchiveMode.Create))
			{
				void Add(string name, string text)
				{
					using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.NoCompression).Open());
					writer.Write(text);
				}
				Add("mimetype", "application/epub+zip");
				Add("META-INF/container.xml", "<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>");
				Add("content.opf", "<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"2.0\" unique-identifier=\"id\"><metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title>" + title + "</dc:title><dc:creator>" + author + "</dc:creator><dc:identifier id=\"id\">urn:x:" + title + "</dc:identifier></metadata>"
					+ "<manifest><item id=\"c1\" href=\"c1.xhtml\" media-type=\"application/xhtml+xml\"/></manifest><spine><itemref idref=\"c1\"/></spine></package>");
				Add("c1.xhtml", "<html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>One</title></head><body>" + body + "</body></html>");
			}
			return epub.ToArray();
		}

		public string Write(string name, byte[] content)
		{
			string path = Path.Combine(Data, name);
			File.WriteAllBytes(path, content);
			return path;
		}
	}
}
