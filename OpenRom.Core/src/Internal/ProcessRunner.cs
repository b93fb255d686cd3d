using System.Diagnostics;
using System.Text;

namespace OpenRom.Core.Internal;

/// Exit code and the whole output of a finished process.
internal sealed record ProcessResult(int ExitCode, string StdOut, string StdErr);

/// Starts outside tools with an argument list, never a shell string, so every argument reaches the
/// tool as written. A process that can't start throws, as Process.Start does.
internal static class ProcessRunner {
	private static readonly string[] LineBreaks = ["\r\n", "\n", "\r"];

	public static string[] SplitLines(string text) => text.Split(LineBreaks, StringSplitOptions.None);

	private static Process Start(string exe, IEnumerable<string> args, Encoding? encoding) {
		var info = new ProcessStartInfo(exe) {
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
			CreateNoWindow = true,
		};
		if (encoding != null) {
			info.StandardOutputEncoding = encoding;
			info.StandardErrorEncoding = encoding;
		}
		foreach (var arg in args)
			info.ArgumentList.Add(arg);
		return Process.Start(info)!;
	}

	/// Runs the tool to its end and collects both streams.
	public static ProcessResult Run(string exe, IEnumerable<string> args) {
		using var process = Start(exe, args, null);
		var stderr = process.StandardError.ReadToEndAsync();
		var stdout = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		return new ProcessResult(process.ExitCode, stdout, stderr.Result);
	}

	/// Hands each line of stdout and stderr to onLine as it comes, one line at a time; a line ends
	/// at \n, \r or \r\n, so progress lines redrawn with \r arrive one by one. The process tree is
	/// killed once shouldStop() turns true.
	public static ProcessResult Run(string exe, IEnumerable<string> args, Action<string> onLine, Func<bool> shouldStop, Encoding encoding) {
		using var process = Start(exe, args, encoding);
		var gate = new object();
		void Pump(StreamReader reader) {
			var line = new StringBuilder();
			var buffer = new char[4096];
			int read;
			char previous = '\0';
			while ((read = reader.Read(buffer, 0, buffer.Length)) > 0) {
				for (var i = 0; i < read; i++) {
					var c = buffer[i];
					if (c == '\n' && previous == '\r') {
						previous = c;
						continue;
					}
					previous = c;
					if (c is '\r' or '\n') {
						lock (gate) onLine(line.ToString());
						line.Clear();
					} else {
						line.Append(c);
					}
				}
			}
			if (line.Length > 0)
				lock (gate) onLine(line.ToString());
		}
		var pumps = new[] {
			Task.Run(() => Pump(process.StandardOutput)),
			Task.Run(() => Pump(process.StandardError)),
		};
		while (!process.WaitForExit(100)) {
			if (!shouldStop())
				continue;
			try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { /* already gone */ }
			process.WaitForExit();
			break;
		}
		Task.WaitAll(pumps);
		return new ProcessResult(process.ExitCode, string.Empty, string.Empty);
	}
}
