// Stand-in for the bundled Python runtime (runtime/python.exe and runtime/pythonw.exe), which this
// repository does not hold: it replaces itself with Debian's /usr/bin/python3 and the same arguments,
// so the output, the exit code and the standard streams are python3's own.
using System.Runtime.InteropServices;

internal static class Python {
    [DllImport("libc", SetLastError = true)]
    private static extern int execv(string path, string[] argv);

    private static int Main(string[] args) {
        // argv ends with a null pointer; argv[0] is the full path so python3 finds its own library.
        string[] argv = new string[args.Length + 2];
        argv[0] = "/usr/bin/python3"; args.CopyTo(argv, 1);
        execv(argv[0], argv);
        System.Console.Error.WriteLine("python3: " + Marshal.GetLastWin32Error());
        return 127;
    }
}
