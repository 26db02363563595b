/*
 * Removes a per-user installation of the app, deleting only files whose SHA-256 still matches the
 * FILES.sha256 manifest of their release. Run with no arguments from an installed release, Main
 * checks its own location and hash, copies itself to a fresh temp folder and relaunches that copy
 * with --remove. The copy asks for confirmation, reads every release, asks the running app to
 * quit, deletes verified files and then empty folders, and finally removes the Run value,
 * shortcuts and uninstall key that point at release executables. Paths go through NoLinks and
 * SafeRelative, so reparse points and paths leaving the install root raise an exception instead of
 * being followed. A --self-test mode runs these checks on a throwaway fixture in the temp folder
 * and writes a JSON report.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

/// <summary>
/// All members are static; the steps share state only through the Release lists built by
/// ReadInstalled or ReadRelease.
/// </summary>
static class Uninstall {
    /// <summary>
    /// Per-user uninstall key; RemoveIntegration deletes it only when its InstallLocation and
    /// UninstallString both point at this installation.
    /// </summary>
    internal const string RegistryPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ConnectingPC";
    /// <summary>
    /// Per-user Run key; its app value is removed only when the command's executable belongs to a
    /// release.
    /// </summary>
    const string RunPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    /// <summary>
    /// Accepted release folder names: a letter or digit, up to 80 more letters, digits, dots or
    /// hyphens, then a hyphen and eight lowercase hex digits. For example 0.7.0-test-1234abcd
    /// matches, while a name ending in -1234ABCD does not; ReadInstalled skips folders that fail
    /// rather than throwing.
    /// </summary>
    static readonly Regex ReleaseName = new Regex("^[A-Za-z0-9][A-Za-z0-9.-]{0,80}-[0-9a-f]{8}$");

    /// <summary>
    /// Native calls used to open files and folders by handle, read their attributes, and delete a
    /// file through the same handle it was hashed from.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInfo info);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool SetFileInformationByHandle(SafeFileHandle handle, int kind, ref int data, uint size);
    [DllImport("shell32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern IntPtr CommandLineToArgvW(string command, out int count);
    [DllImport("kernel32.dll")]
    static extern IntPtr LocalFree(IntPtr pointer);

    /// <summary>
    /// One manifest line: Path is the absolute, normalized path returned by SafeRelative, and Hash
    /// is the expected 64-character lowercase SHA-256 hex.
    /// </summary>
    sealed class Entry {
        internal string Path; internal string Hash;
    }

    /// <summary>
    /// A verified release: Root is its app folder, and ManifestHash is the manifest's hash when it
    /// was read, so later steps can detect any change to the manifest.
    /// </summary>
    sealed class Release {
        internal string Root;
        internal string ManifestHash;
        internal List<Entry> Entries;
    }

    /// <summary>
    /// Filled in by GetFileInformationByHandle; field order and sizes are what the native call
    /// writes into, so reordering or resizing fields would corrupt the values read. Only Attributes
    /// is used.
    /// </summary>
    struct FileInfo {
        internal uint Attributes; internal FILETIME Creation; internal FILETIME Access; internal FILETIME Write;
        internal uint Volume; internal uint SizeHigh; internal uint SizeLow; internal uint Links;
        internal uint IndexHigh; internal uint IndexLow;
    }

    /// <summary>
    /// Fixed per-user install folder under Local Application Data; Main uses it both to check where
    /// the installed copy sits and as the root for removal.
    /// </summary>
    static string InstalledRoot {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Connecting PC"); }
    }

    /// <summary>
    /// Normalizes a path and drops a trailing separator, so a folder written with and without a
    /// final backslash compares equal.
    /// </summary>
    static string Full(string value) {
        return Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar);
    }

    static bool Same(string a, string b) {
        return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only for paths strictly below root. Appending the separator keeps a sibling such as
    /// C:\X\App2\f from matching root C:\X\App, and root itself is not inside itself.
    /// </summary>
    static bool Inside(string path, string root) {
        return Full(path).StartsWith(Full(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the file's SHA-256 as 64 lowercase hex digits with no separators, the same form that
    /// manifest lines use.
    /// </summary>
    static string Hash(string path) {
        using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Walks from the path up through every ancestor to the drive root and throws if any existing
    /// one is a reparse point. Components that do not exist are skipped, so a path can be checked
    /// before it is created.
    /// </summary>
    static void NoLinks(string path) {
        for (var current = Full(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Rilevato un collegamento di cartella o file: rimozione annullata.");
        }
    }

    /// <summary>
    /// Turns one manifest path into an absolute path under root, or throws
    /// InvalidOperationException. Only forward slashes may separate parts; any backslash, colon or
    /// rooted path is refused outright.
    /// </summary>
    static string SafeRelative(string root, string relative) {
        if (string.IsNullOrWhiteSpace(relative) || relative.IndexOf('\\') >= 0 || relative.IndexOf(':') >= 0 || Path.IsPathRooted(relative))
            throw new InvalidOperationException("Manifesto di installazione non valido.");
        // A segment is refused if empty, '.' or '..', ending in a dot or space, holding an invalid
        // file name character, or naming a reserved device. So 'a//b' fails on the empty segment,
        // 'a/../../x' on '..', and 'NUL.txt' on the device rule.
        foreach (var part in relative.Split('/')) {
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") ||
                part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", RegexOptions.IgnoreCase))
                throw new InvalidOperationException("Manifesto di installazione non valido.");
        }
        // After the segment checks the combined path is still normalized and confirmed to lie
        // below root, and each component is checked for reparse points, so a junction inside the
        // release cannot redirect it.
        var path = Full(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!Inside(path, root)) throw new InvalidOperationException("Percorso esterno al programma.");
        NoLinks(path);
        return path;
    }

    /// <summary>
    /// Parses root\FILES.sha256 into a Release and throws InvalidOperationException on a missing,
    /// oversized, malformed, duplicate or incomplete manifest; nothing is deleted here.
    /// </summary>
    static Release ReadRelease(string root) {
        NoLinks(root);
        var manifest = Path.Combine(root, "FILES.sha256");
        NoLinks(manifest);
        // Manifests larger than 8 MiB (8,388,608 bytes) are refused before any line is read.
        if (!File.Exists(manifest) || new System.IO.FileInfo(manifest).Length > 8 * 1024 * 1024)
            throw new InvalidOperationException("Manifesto dell’app mancante o non valido. Nessun file è stato rimosso.");
        // Taken before parsing and compared again at the end, so a manifest rewritten while it is
        // being parsed is refused.
        var firstHash = Hash(manifest);
        var entries = new List<Entry>();
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadAllLines(manifest, Encoding.UTF8)) {
            // Each line must be 64 lowercase hex digits, two spaces, then a relative path of at
            // least one character, which makes 67 the shortest valid length. The path starts at
            // index 66.
            if (line.Length < 67 || line.Substring(64, 2) != "  " || !Regex.IsMatch(line.Substring(0, 64), "^[0-9a-f]{64}$"))
                throw new InvalidOperationException("Manifesto dell’app non valido.");
            var path = SafeRelative(root, line.Substring(66));
            // The manifest may not list itself, and a path listed twice is refused; paths are
            // compared case-insensitively after normalization.
            if (Same(path, manifest) || !paths.Add(path)) throw new InvalidOperationException("Manifesto duplicato o non valido.");
            entries.Add(new Entry { Path = path, Hash = line.Substring(0, 64) });
            // Checked after adding, so the 50,001st entry throws.
            if (entries.Count > 50000) throw new InvalidOperationException("Manifesto troppo grande.");
        }
        // Every release must list these three; CloseApplication's Single lookup of the main
        // executable depends on it.
        string[] required = {"Connecting-PC.exe", "launcher.py", "runtime/pythonw.exe"};
        foreach (var item in required) if (!paths.Contains(SafeRelative(root, item))) throw new InvalidOperationException("Manifesto incompleto.");
        if (Hash(manifest) != firstHash) throw new InvalidOperationException("Installazione cambiata durante il controllo.");
        return new Release { Root = root, ManifestHash = firstHash, Entries = entries };
    }

    /// <summary>
    /// Scans root\releases for folders matching ReleaseName that hold Connecting-PC\FILES.sha256,
    /// and reads each one with ReadRelease. A missing releases folder gives an empty list, and
    /// folders with a bad name or no manifest are skipped, but a bad manifest throws and aborts the
    /// whole scan.
    /// </summary>
    static List<Release> ReadInstalled(string root) {
        NoLinks(root);
        var releases = Path.Combine(root, "releases");
        NoLinks(releases);
        var found = new List<Release>();
        if (!Directory.Exists(releases)) return found;
        foreach (var directory in Directory.GetDirectories(releases)) {
            NoLinks(directory);
            if (!ReleaseName.IsMatch(Path.GetFileName(directory))) continue;
            var appRoot = Path.Combine(directory, "Connecting-PC");
            var manifest = Path.Combine(appRoot, "FILES.sha256");
            NoLinks(appRoot); NoLinks(manifest);
            if (Directory.Exists(appRoot) && File.Exists(manifest)) found.Add(ReadRelease(appRoot));
        }
        return found;
    }

    /// <summary>
    /// Opens a handle on every existing folder that holds an entry or a manifest, including every
    /// ancestor up to the drive root, and refuses any that turns out to be a reparse point.
    /// RemoveFiles keeps the returned handles open for its whole deletion phase and disposes them
    /// in its finally.
    /// </summary>
    static List<SafeFileHandle> LockDirectories(IEnumerable<Release> releases) {
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var release in releases) foreach (var file in release.Entries.Select(e => e.Path).Concat(new[] {Path.Combine(release.Root, "FILES.sha256")})) {
            for (var directory = Path.GetDirectoryName(file); !string.IsNullOrEmpty(directory); directory = Path.GetDirectoryName(directory))
                if (Directory.Exists(directory)) directories.Add(directory);
        }
        var handles = new List<SafeFileHandle>();
        try {
            // Shortest path first, so each parent is opened before its children.
            foreach (var directory in directories.OrderBy(p => p.Length)) {
                NoLinks(directory);
                var handle = CreateFileW(directory, 0, 3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
                if (handle.IsInvalid) { handle.Dispose(); throw new IOException("Cartella del programma occupata o non accessibile."); }
                FileInfo info;
                // The attribute mask tested here is the case the message calls a linked folder;
                // this handle is disposed before throwing, and the catch below releases the
                // handles already kept.
                if (!GetFileInformationByHandle(handle, out info) || (info.Attributes & 0x0400) != 0) { handle.Dispose(); throw new IOException("Cartella collegata non consentita."); }
                handles.Add(handle);
            }
            return handles;
        } catch {
            foreach (var handle in handles) handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Deletes one file only if its current content still has the recorded hash. It returns false
    /// and leaves the file when the content differs, and true when the file is removed or already
    /// missing. Hashing and deletion use one handle, so the content checked is the content removed;
    /// a file that cannot be opened throws IOException instead of being skipped.
    /// </summary>
    static bool DeleteVerified(Entry entry) {
        NoLinks(entry.Path);
        if (!File.Exists(entry.Path)) return true;
        // SelfTest holds owned.txt open with FileShare.None to confirm that a file which cannot be
        // opened here throws and stays in place.
        using (var handle = CreateFileW(entry.Path, 0x80000000 | 0x00010000, 1, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero)) {
            if (handle.IsInvalid) throw new IOException("Un file del programma è ancora in uso. Chiudi Connecting PC e riprova.");
            FileInfo info;
            if (!GetFileInformationByHandle(handle, out info) || (info.Attributes & 0x0410) != 0)
                throw new IOException("File collegato o non regolare.");
            using (var input = new FileStream(handle, FileAccess.Read)) using (var sha = SHA256.Create()) {
                var current = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
                // A changed file is kept; RemoveFiles counts it as skipped.
                if (current != entry.Hash) return false;
                int dispose = 1;
                // Setting this on the open handle is what removes the file, as SelfTest's check
                // that owned.txt is gone confirms.
                if (!SetFileInformationByHandle(handle, 4, ref dispose, 4))
                    throw new IOException("Impossibile rimuovere un file del programma.");
            }
        }
        return true;
    }

    /// <summary>
    /// Deletes the verified files of the given releases and then any folders left empty, returning
    /// how many files were kept because their content changed. Folders holding unlisted or changed
    /// files stay, and Main reports that case when root still exists.
    /// </summary>
    static int RemoveFiles(List<Release> releases, string root) {
        var skipped = 0;
        // The locks are taken first and the manifests rehashed under them, so a manifest edited
        // after ReadInstalled aborts with IOException before any file is removed.
        var locks = LockDirectories(releases);
        try {
            foreach (var release in releases) {
                var manifest = Path.Combine(release.Root, "FILES.sha256");
                if (Hash(manifest) != release.ManifestHash) throw new IOException("Installazione cambiata: rimozione annullata.");
            }
            foreach (var release in releases) {
                foreach (var entry in release.Entries) if (!DeleteVerified(entry)) skipped++;
                // Each manifest is removed after its entries, checked against the hash recorded
                // when it was read.
                DeleteVerified(new Entry { Path = Path.Combine(release.Root, "FILES.sha256"), Hash = release.ManifestHash });
            }
        } finally { foreach (var handle in locks) handle.Dispose(); }
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var release in releases) foreach (var file in release.Entries) {
            // Collects every folder between each file and root, leaving out root because Inside is
            // strict. For root\releases\R\Connecting-PC\runtime\pythonw.exe that gives runtime,
            // Connecting-PC, R and releases.
            for (var d = Path.GetDirectoryName(file.Path); Inside(d, root); d = Path.GetDirectoryName(d)) directories.Add(d);
        }
        directories.Add(root);
        // Longest paths first, so a child is removed before its parent is tested; only empty
        // folders are deleted, so unlisted files keep their folders and root.
        foreach (var directory in directories.OrderByDescending(p => p.Length)) {
            NoLinks(directory);
            if (Directory.Exists(directory) && Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory, false);
        }
        return skipped;
    }

    /// <summary>
    /// True if any other process's main executable is below root. A process whose module cannot be
    /// read is ignored, so it does not count as running.
    /// </summary>
    static bool RunningUnder(string root) {
        int current;
        using (var process = Process.GetCurrentProcess()) current = process.Id;
        foreach (var process in Process.GetProcesses()) {
            using (process) {
                if (process.Id == current) continue;
                try { if (Inside(process.MainModule.FileName, root)) return true; }
                catch (Win32Exception) { }
                catch (InvalidOperationException) { }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns at once when nothing runs from root. Otherwise it checks the hash of the main
    /// executable in the most recently written release folder, starts it with --quit and waits for
    /// every process under root to exit; nothing is killed.
    /// </summary>
    static void CloseApplication(List<Release> releases, string root) {
        if (!RunningUnder(root)) return;
        var release = releases.OrderByDescending(r => Directory.GetLastWriteTimeUtc(r.Root)).FirstOrDefault();
        if (release == null) throw new IOException("Chiudi Connecting PC dall’icona di notifica e riprova.");
        // Exactly one entry matches, because ReadRelease requires this file and refuses
        // duplicates.
        var entry = release.Entries.Single(e => Same(e.Path, Path.Combine(release.Root, "Connecting-PC.exe")));
        if (!File.Exists(entry.Path) || Hash(entry.Path) != entry.Hash) throw new IOException("Avvio non verificato: chiudi l’app manualmente e riprova.");
        using (Process.Start(new ProcessStartInfo(entry.Path, "--quit") {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = release.Root
        })) { }
        // Polls every 150 ms for up to 45 seconds, then checks once more; if anything is still
        // running, IOException stops the uninstall before any file is removed.
        var timer = Stopwatch.StartNew();
        while (RunningUnder(root) && timer.Elapsed.TotalSeconds < 45) Thread.Sleep(150);
        if (RunningUnder(root)) throw new IOException("Connecting PC è ancora aperto. Scegli Esci dall’icona di notifica e riprova. Nessuna chiusura forzata è stata eseguita.");
    }

    /// <summary>
    /// True when the first argument of the command, split by Windows rules and normalized, is in
    /// executablePaths; later arguments are ignored. For "...\Connecting-PC.exe" --background only
    /// the quoted path is compared. Empty, unparsable or invalid-path commands return false.
    /// </summary>
    static bool OwnedCommand(string command, HashSet<string> executablePaths) {
        if (string.IsNullOrWhiteSpace(command)) return false;
        int count;
        var raw = CommandLineToArgvW(command, out count);
        if (raw == IntPtr.Zero) return false;
        // The block begins with an array of string pointers, and the first pointer is the
        // executable; ArgumentException from Full covers invalid path characters.
        try { return count > 0 && executablePaths.Contains(Full(Marshal.PtrToStringUni(Marshal.ReadIntPtr(raw)))); }
        catch (ArgumentException) { return false; }
        finally { LocalFree(raw); }
    }

    /// <summary>
    /// Deletes a shortcut only when it exists, targets a release executable and has no arguments;
    /// any other shortcut at that path is left in place.
    /// </summary>
    static void RemoveShortcut(string path, HashSet<string> targets) {
        NoLinks(path);
        if (!File.Exists(path)) return;
        // The shell object is created by ProgID and called late-bound; both COM objects are
        // released in finally even when reading the shortcut fails.
        var type = Type.GetTypeFromProgID("WScript.Shell");
        var shell = Activator.CreateInstance(type);
        object shortcut = null;
        try {
            shortcut = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
            var target = Convert.ToString(shortcut.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null));
            var arguments = Convert.ToString(shortcut.GetType().InvokeMember("Arguments", BindingFlags.GetProperty, null, shortcut, null));
            if (!string.IsNullOrEmpty(target) && targets.Contains(Full(target)) && string.IsNullOrEmpty(arguments)) File.Delete(path);
        } finally {
            if (shortcut != null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
            if (Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Removes the startup value, the Start menu and desktop shortcuts, and the uninstall key, each
    /// only when it points at an executable of one of the releases; entries pointing elsewhere are
    /// left alone.
    /// </summary>
    static void RemoveIntegration(List<Release> releases, string root) {
        var targets = new HashSet<string>(releases.SelectMany(r => new[] {
            Full(Path.Combine(r.Root, "Connecting-PC.exe")),
            Full(Path.Combine(r.Root, "runtime", "pythonw.exe")),
            Full(Path.Combine(r.Root, "Uninstall.exe"))
        }), StringComparer.OrdinalIgnoreCase);
        // When the value is missing the command is null and OwnedCommand returns false, so nothing
        // is deleted.
        using (var run = Registry.CurrentUser.OpenSubKey(RunPath, true))
            if (run != null && OwnedCommand(run.GetValue("ConnectingPC") as string, targets)) run.DeleteValue("ConnectingPC", false);
        RemoveShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Connecting PC.lnk"), targets);
        RemoveShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Connecting PC.lnk"), targets);
        // The uninstall key goes only if InstallLocation equals root and UninstallString starts
        // with a release executable.
        var owned = false;
        using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath)) {
            if (key != null) {
                var location = key.GetValue("InstallLocation") as string;
                owned = !string.IsNullOrEmpty(location) && Same(location, root) && OwnedCommand(key.GetValue("UninstallString") as string, targets);
            }
        }
        if (owned) Registry.CurrentUser.DeleteSubKey(RegistryPath, false);
    }

    /// <summary>
    /// Exit codes are 0 on success or when the user declines, 1 on any exception, and 2 for unknown
    /// arguments. With no arguments it acts as the installed uninstaller, with --remove as the
    /// temporary copy, and with --self-test plus a report path it runs SelfTest.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
        try {
            if (args.Length == 2 && args[0] == "--self-test") { SelfTest(args[1]); return 0; }
            if (args.Length != 0 && !(args.Length == 1 && args[0] == "--remove")) return 2;
            Application.EnableVisualStyles();
            var self = Assembly.GetExecutingAssembly().Location;
            if (args.Length == 0) {
                var directory = Path.GetDirectoryName(self);
                // The installed copy must sit in InstalledRoot\releases\<name>\Connecting-PC, with
                // a name that ReleaseName accepts; anywhere else it is treated as a portable copy
                // and nothing is removed.
                if (!Inside(directory, InstalledRoot) || !string.Equals(Path.GetFileName(directory), "Connecting-PC", StringComparison.OrdinalIgnoreCase) ||
                    !Same(Path.GetDirectoryName(Path.GetDirectoryName(directory)), Path.Combine(InstalledRoot, "releases")) || !ReleaseName.IsMatch(Path.GetFileName(Path.GetDirectoryName(directory))))
                    throw new IOException("Questa è una copia portabile. Chiudi l’app e rimuovi soltanto la cartella in cui l’hai estratta. Per la versione installata usa Impostazioni > App.");
                // The uninstaller must itself be listed in its release manifest with a matching
                // hash before it copies and launches itself.
                var release = ReadRelease(directory);
                var entry = release.Entries.FirstOrDefault(e => Same(e.Path, self));
                if (entry == null || Hash(self) != entry.Hash) throw new IOException("Disinstallatore non verificato.");
                // A fresh folder named with the 32 hex digits of a new GUID; the --remove run
                // accepts only a parent folder of exactly this form directly under the temp path.
                var temp = Path.Combine(Path.GetTempPath(), "ConnectingPC-Uninstall-" + Guid.NewGuid().ToString("N"));
                NoLinks(temp); Directory.CreateDirectory(temp);
                var copy = Path.Combine(temp, "Uninstall.exe");
                File.Copy(self, copy, false);
                // The copy is hashed against the original before it is launched.
                if (Hash(self) != Hash(copy)) throw new IOException("Copia temporanea non integra.");
                // Launches the copy and returns without waiting, so the removal runs from outside
                // the release folder it deletes.
                using (Process.Start(new ProcessStartInfo(copy, "--remove") {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                })) { }
                return 0;
            }

            var temporaryParent = Path.GetDirectoryName(self);
            // The --remove run refuses to start unless it runs from such a temp folder.
            if (!Same(Path.GetDirectoryName(temporaryParent), Path.GetTempPath()) || !Regex.IsMatch(Path.GetFileName(temporaryParent), "^ConnectingPC-Uninstall-[0-9a-f]{32}$"))
                throw new IOException("Avvia la disinstallazione dalle Impostazioni di Windows.");
            // The default button is No, so pressing Enter cancels.
            var confirm = MessageBox.Show(
                "Rimuovere Connecting PC da questo utente Windows?\n\nLa condivisione sarà interrotta. Account, associazioni, impostazioni e file personali saranno conservati.",
                "Disinstalla Connecting PC", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return 0;
            var root = InstalledRoot;
            // Every release is read before the app is closed, so a bad manifest aborts with
            // nothing stopped or removed.
            var releases = ReadInstalled(root);
            if (releases.Count == 0) throw new IOException("Nessuna installazione verificabile trovata. Nessun file è stato rimosso.");
            CloseApplication(releases, root);
            RemoveFiles(releases, root);
            RemoveIntegration(releases, root);
            // If root still exists after cleanup, some folder held unlisted or changed files, and
            // the message says so.
            MessageBox.Show("Connecting PC è stato rimosso. Account e impostazioni locali sono conservati." +
                (Directory.Exists(root) ? "\n\nFile aggiunti o modificati sono stati lasciati nella cartella del programma." : ""),
                "Connecting PC", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        } catch (Exception ex) {
            // In self-test mode a failure goes to the report file as UNINSTALL_TEST_FAILED plus
            // the message, instead of a dialog.
            if (args.Length == 2 && args[0] == "--self-test") {
                File.WriteAllText(args[1], "UNINSTALL_TEST_FAILED: " + ex.Message);
                return 1;
            }
            MessageBox.Show(ex.Message, "Connecting PC — rimozione interrotta", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Throws a plain Exception, which Refuses does not catch, so a failed check reaches Main's
    /// handler.
    /// </summary>
    static void Require(bool condition, string message) { if (!condition) throw new Exception(message); }
    /// <summary>
    /// Passes only when the operation throws InvalidOperationException, the exception the path and
    /// manifest checks use; returning normally fails the check, and other exceptions propagate.
    /// </summary>
    static void Refuses(Action operation) {
        var refused = false;
        try { operation(); }
        catch (InvalidOperationException) { refused = true; }
        Require(refused, "Unsafe fixture was accepted");
    }

    /// <summary>
    /// Builds a fixture install in a new temp folder and runs the checks there, without touching
    /// InstalledRoot, the registry or running processes. On success the report's checks count is
    /// 26: one release scan, 12 unsafe names, one duplicate line, one locked file, one manifest
    /// drift, two command checks, two junction refusals, one no-change check and five final removal
    /// checks.
    /// </summary>
    static void SelfTest(string report) {
        var parent = Path.GetTempPath();
        var root = Path.Combine(parent, "ConnectingPC-Uninstall-Test-" + Guid.NewGuid().ToString("N"));
        NoLinks(root);
        Directory.CreateDirectory(root);
        var app = Path.Combine(root, "releases", "0.7.0-test-1234abcd", "Connecting-PC");
        Directory.CreateDirectory(Path.Combine(app, "runtime"));
        // The first three names meet ReadRelease's required list; owned.txt is meant to be
        // deleted, while changed.txt is edited later and must be kept.
        var names = new[] { "Connecting-PC.exe", "launcher.py", "runtime/pythonw.exe", "owned.txt", "changed.txt" };
        foreach (var name in names) File.WriteAllText(SafeRelative(app, name), "synthetic fixture");
        var manifest = Path.Combine(app, "FILES.sha256");
        File.WriteAllText(manifest, string.Join("\n", names.Select(n => Hash(SafeRelative(app, n)) + "  " + n)) + "\n");
        // A second release folder with no manifest: ReadInstalled must skip it, leaving one
        // release, and its file must survive removal.
        var incomplete = Path.Combine(root, "releases", "0.6.0-partial-01234567", "Connecting-PC", "personal.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(incomplete));
        File.WriteAllText(incomplete, "preserve incomplete release");
        var checks = 0;
        var releases = ReadInstalled(root);
        Require(releases.Count == 1, "Release missing"); checks++;
        foreach (var unsafeName in new [] {
            "../escape", "/absolute", "C:/outside", "a/../../x", "a\\b", "a:stream", "a//b", "a/./b", "NUL.txt", "trailing.", "trailing ", "runtime/../escape"}){
            Refuses(delegate { SafeRelative(app, unsafeName); }); checks++;
        }
        var original = File.ReadAllText(manifest);
        // Appending an existing entry makes its path a duplicate, which ReadRelease must refuse.
        File.AppendAllText(manifest, Hash(Path.Combine(app, "owned.txt")) + "  owned.txt\n");
        Refuses(delegate { ReadRelease(app); }); checks++;
        File.WriteAllText(manifest, original);
        File.WriteAllText(Path.Combine(app, "unknown.txt"), "personal fixture");
        File.WriteAllText(Path.Combine(app, "changed.txt"), "user modified");
        var refusedLocked = false;
        // Holding owned.txt open with no sharing must make DeleteVerified throw and keep the file.
        using (var lockedProbe = new FileStream(Path.Combine(app, "owned.txt"), FileMode.Open, FileAccess.Read, FileShare.None)) {
            try { DeleteVerified(releases[0].Entries.Single(e => e.Path == Path.Combine(app, "owned.txt"))); }
            catch (IOException) { refusedLocked = true; }
        }
        Require(refusedLocked && File.Exists(Path.Combine(app, "owned.txt")), "Locked file was not preserved"); checks++;
        // Appending changes the manifest hash after the releases were read, so RemoveFiles must
        // throw before deleting anything.
        File.AppendAllText(manifest, "changed");
        var refusedDrift = false;
        try { RemoveFiles(releases, root); } catch (IOException) { refusedDrift = true; }
        Require(refusedDrift && File.Exists(Path.Combine(app, "Connecting-PC.exe")), "Manifest change did not fail before deletion"); checks++;
        File.WriteAllText(manifest, original);
        var ownedExecutables = new HashSet<string>(new[] { Full(Path.Combine(app, "Connecting-PC.exe")) }, StringComparer.OrdinalIgnoreCase);
        Require(OwnedCommand("\"" + Path.Combine(app, "Connecting-PC.exe") + "\" --background", ownedExecutables), "Owned command missing"); checks++;
        Require(!OwnedCommand("\"" + Path.Combine(root, "other.exe") + "\" --background", ownedExecutables), "Foreign command accepted"); checks++;
        var junction = Path.Combine(app, "junction");
        var outside = Path.Combine(root, "outside");
        Directory.CreateDirectory(outside); File.WriteAllText(Path.Combine(outside, "keep.txt"), "untouched");
        // PowerShell creates a junction to a folder outside the app; single quotes in the paths
        // are doubled to fit the quoted PowerShell strings.
        var makeJunction = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"New-Item -ItemType Junction -Path '" + junction.Replace("'", "''") + "' -Target '" + outside.Replace("'", "''") + "' | Out-Null\"") {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
        };
        using (var process = Process.Start(makeJunction)) {
            if (!process.WaitForExit(15000) || process.ExitCode != 0) throw new Exception("Junction fixture creation failed");
        }
        // A path through the junction must be refused by NoLinks inside SafeRelative, both
        // directly and when ReadInstalled parses the manifest.
        Refuses(delegate { SafeRelative(app, "junction/keep.txt"); }); checks++;
        File.AppendAllText(manifest, Hash(Path.Combine(outside, "keep.txt")) + "  junction/keep.txt\n");
        Refuses(delegate { ReadInstalled(root); }); checks++;
        Require(File.Exists(Path.Combine(app, "owned.txt")) && File.ReadAllText(Path.Combine(outside, "keep.txt")) == "untouched", "Validation mutated files"); checks++;
        // Confirms the fixture really is a reparse point below root; this check is not counted.
        Require(Inside(junction, root) && (File.GetAttributes(junction) & FileAttributes.ReparsePoint) != 0, "Junction scope");
        Directory.Delete(junction, false);
        File.WriteAllText(manifest, original);
        releases = ReadInstalled(root);
        // Clean run after restoring the manifest: changed.txt is the one skipped file and
        // unknown.txt is unlisted, so both stay, while owned.txt and the manifest are removed.
        var skipped = RemoveFiles(releases, root);
        Require(skipped == 1 && File.Exists(Path.Combine(app, "changed.txt")), "Changed file removed"); checks++;
        Require(File.ReadAllText(Path.Combine(app, "unknown.txt")) == "personal fixture", "Unknown file removed"); checks++;
        Require(!File.Exists(Path.Combine(app, "owned.txt")) && !File.Exists(manifest), "Owned files retained"); checks++;
        Require(File.ReadAllText(Path.Combine(outside, "keep.txt")) == "untouched", "Junction target changed"); checks++;
        Require(File.ReadAllText(incomplete) == "preserve incomplete release", "Release without manifest removed"); checks++;
        // The report fields state that only the temp fixture was used; the fixture folder is left
        // on disk.
        File.WriteAllText(report, "{\"ok\":true,\"checks\":" + checks + ",\"mode\":\"isolated-temp-only\",\"fixture\":\"" + root.Replace("\\", "\\\\") + "\",\"actualUninstall\":false,\"productRegistryChanged\":false,\"appStopped\":false}", new UTF8Encoding(false));
    }
}
