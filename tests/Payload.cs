using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

/// <summary>
/// The payload folder that build.sh lays out, and a way to run its programs as a user does.
/// </summary>
internal static class Payload {
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    public static readonly string App = Path.Combine(Root, "out", "payload", "Connecting-PC");

    static string FindRoot(string folder) {
        return File.Exists(Path.Combine(folder, "build.sh")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)));
    }

    /// <summary>Runs a program, waits for it and its children to close the output, and returns its exit code and output.</summary>
    public static (int code, string output) Run(string program, params string[] args) {
        ProcessStartInfo info = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""))) {
            UseShellExecute = false, RedirectStandardOutput = true
        };
        using (Process process = Process.Start(info)) {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }
}
