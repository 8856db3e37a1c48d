using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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

		public string Write(string name, byte[] content)
		{
			string path = Path.Combine(Data, name);
			File.WriteAllBytes(path, content);
			return path;
		}
	}
}
