using System;
using System.Diagnostics;
using System.IO;
using System.Text;

internal static class Shared {
    /// <summary>
    /// Quotes one argument so the Windows command-line parser gives it back unchanged. Backslashes
    /// are counted and only written out once the next character is known. For example, a"b becomes
    /// "a\"b" and fine\ becomes "fine\\".
    /// </summary>
    public static string Quote(string value) {
        StringBuilder result = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char character in value) {
            if (character == '\\') {
                backslashes++;
            } else if (character == '"') {
                // Backslashes before a quote are doubled and one more is added to escape the quote
                // itself.
                result.Append('\\', backslashes * 2 + 1);
                result.Append('"');
                backslashes = 0;
            } else {
                result.Append('\\', backslashes);
                result.Append(character);
                backslashes = 0;
            }
        }
        // Trailing backslashes are doubled so the closing quote is not read as escaped.
        result.Append('\\', backslashes * 2);
        result.Append('"');
        return result.ToString();
    }
}

internal static class Launcher {
    [STAThread]
    private static int Main(string[] args) {
        string app = AppDomain.CurrentDomain.BaseDirectory;
        // Self-test mode needs exactly two arguments; the second is the output file path.
        bool selfTest = args.Length == 2 && args[0] == "--package-self-test";
        try {
            // The console python.exe is used only for the self-test, whose stdout is captured.
            string python = Path.Combine(app, "runtime", selfTest ? "python.exe" : "pythonw.exe");
            string launcher = Path.Combine(app, "launcher.py");
            if (!File.Exists(python) || !File.Exists(launcher) || !File.Exists(Path.Combine(app, "web", "index.html"))) {
                throw new InvalidOperationException("Il pacchetto non è completo. Estrai tutto lo ZIP oppure usa Connecting-PC-Setup.exe.");
            }
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = python;
            info.WorkingDirectory = app;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            if (selfTest) {
                // Isolated mode (-I) leaves the working directory off sys.path, so the script
                // inserts it before importing the bundled modules.
                string code = "import os,sys,json;sys.path.insert(0,os.getcwd());import PIL,ssl,ctypes,aiortc,av,remote_rtc,remote_capture,remote_audio,remote_files,desktop_enrollment,desktop_updates,host,access,network,desktop_ui,desktop_panel,desktop_art,desktop_autostart,desktop_tray,desktop_instance,desktop_availability,remote_features,remote_frames,remote_keyboard,windows_tools,app_config,pairing,qrcode,tzdata,websockets,websockets.sync.client,relay_client,relay_settings,relay_context,service.quota,service.server;from importlib.metadata import version;from zoneinfo import ZoneInfo;print(json.dumps({'ok':True,'python':sys.version.split()[0],'pillow':PIL.__version__,'qrcode':version('qrcode'),'websockets':version('websockets'),'tzdata':tzdata.__version__,'zoneinfo':str(ZoneInfo('Europe/Rome')),'args':sys.argv[1:]}))";
                // The script echoes these arguments back in its output, so quoting of spaces, a
                // trailing backslash, quotes and non-ASCII text can be checked.
                string[] cases = { "spazio italiano", "fine\\", "una\"citazione", "caffè ☕", "https://example.invalid/?x=a&b=c" };
                info.Arguments = "-B -I -c " + Shared.Quote(code);
                foreach (string element in cases) info.Arguments += " " + Shared.Quote(element);
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                using (Process process = Process.Start(info)) {
                    // Stderr is read alongside stdout, so a child that fills the stderr pipe cannot
                    // block both processes.
                    System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new InvalidOperationException("Runtime self-test failed: " + error.Result);
                    File.WriteAllText(args[1], output, new UTF8Encoding(false));
                }
                return 0;
            }
            info.Arguments = "-B -I " + Shared.Quote(launcher);
            foreach (string argument in args) info.Arguments += " " + Shared.Quote(argument);
            // The launcher does not wait; disposing only releases the process handle.
            using (Process.Start(info)) {}
            return 0;
        } catch (Exception exception) {
            if (selfTest) {
                File.WriteAllText(args[1], "SELF_TEST_FAILED: " + exception.Message, new UTF8Encoding(false));
                return 1;
            }
            System.Windows.Forms.MessageBox.Show(exception.Message, "Connecting PC — avvio non riuscito", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return 1;
        }
    }
}
