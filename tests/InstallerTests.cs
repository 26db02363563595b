using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Installs through <see cref="InstallWindow"/> as the installer's Main runs it; the test command sets HOME
/// to a new temp folder, so the install root, the desktop and the registry are the run's own.
/// </summary>
public class InstallerTests {
    const string RunPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Connecting PC");

    static string Sha256(string path) {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>Runs the window, clicking its button once shown, and returns the new release's app folder.</summary>
    static string Install(Action<InstallWindow> shown) {
        string[] before = Directory.Exists(Path.Combine(Root, "releases")) ? Directory.GetDirectories(Path.Combine(Root, "releases")) : new string[0];
        var window = new InstallWindow();
        window.Shown += delegate { shown(window); };
        Application.Run(window);
        string release = Assert.Single(Directory.GetDirectories(Path.Combine(Root, "releases")).Except(before));
        Assert.Matches("^0\\.7\\.7-preview-[0-9a-f]{8}$", Path.GetFileName(release));
        return Path.Combine(release, "Connecting-PC");
    }

    [Fact]
    public void InstallWritesTheReleaseAndPointsTheIntegrationAtIt() {
        using (var run = Registry.CurrentUser.CreateSubKey(RunPath)) run.SetValue("ConnectingPC", "\"C:\\old\\Connecting-PC.exe\" --background");
        string app = Install(window => window.AcceptButton.PerformClick());
        string executable = Path.Combine(app, "Connecting-PC.exe");
        string[] lines = File.ReadAllLines(Path.Combine(app, "FILES.sha256"));
        Assert.Equal(Directory.GetFiles(app, "*", SearchOption.AllDirectories).Length - 1, lines.Length);
        foreach (string line in lines) Assert.Equal(line.Substring(0, 64), Sha256(Path.Combine(app, line.Substring(66))));
        using (var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ConnectingPC")) {
            Assert.Equal(Root, key.GetValue("InstallLocation"));
            Assert.Equal("\"" + Path.Combine(app, "Uninstall.exe") + "\"", key.GetValue("UninstallString"));
        }
        Assert.Equal(executable, File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Connecting PC.lnk")));
        using (var run = Registry.CurrentUser.OpenSubKey(RunPath)) Assert.Equal("\"" + executable + "\" --background", run.GetValue("ConnectingPC"));
    }

    [Fact]
    public void InstallKeepsTheWindowOpenThenTheButtonOpensTheApp() {
        using (var run = Registry.CurrentUser.CreateSubKey(RunPath)) run.DeleteValue("ConnectingPC", false);
        bool closedWhileInstalling = true;
        Install(window => {
            var button = (Button)window.AcceptButton;
            window.Controls.OfType<CheckBox>().Single(c => c.Text == "Apri Connecting PC al termine").Checked = false;
            button.PerformClick();
            window.Close();
            closedWhileInstalling = !window.Visible;
            // Once installed, the same button starts the app and closes the window.
            var timer = new Timer { Interval = 100 };
            timer.Tick += delegate { if (button.Text == "Apri l’app") { timer.Stop(); button.PerformClick(); } };
            timer.Start();
        });
        Assert.False(closedWhileInstalling);
        using (var run = Registry.CurrentUser.OpenSubKey(RunPath)) Assert.Null(run.GetValue("ConnectingPC"));
    }
}
