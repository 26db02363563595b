// Stand-in for Windows' WScript.Shell COM object, which Mono lacks: Interaction.CreateObject("WScript.Shell")
// finds this class by its ProgId in the program's folder. A shortcut's Save writes its target to the file.
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WshShell {
    public WshShortcut CreateShortcut(string path) { return new WshShortcut { FullName = path }; }
}

public class WshShortcut {
    public string FullName { get; set; }
    public string TargetPath { get; set; }
    public string WorkingDirectory { get; set; }
    public string Arguments { get; set; }
    public void Save() {
        // Windows always has the folder (Start menu, desktop); a new Linux account may not.
        string folder = Path.GetDirectoryName(Path.GetFullPath(FullName));
        Directory.CreateDirectory(folder);
        File.WriteAllText(FullName, TargetPath);
    }
}
