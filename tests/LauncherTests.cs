using System.IO;
using Xunit;

public class LauncherTests {
    static readonly string Launcher = Path.Combine(Payload.App, "Connecting-PC.exe");

    [Fact]
    public void StartHandsTheArgumentsToTheApp() {
        var (code, output) = Payload.Run(Launcher, "due tre", "una\"citazione");
        Assert.Equal(0, code);
        Assert.Equal("Connecting PC (stand-in) args: [\"due tre\", \"una\\\"citazione\"]", output.Trim());
    }

    [Fact]
    public void SelfTestWritesTheRuntimeReport() {
        string report = Path.GetTempFileName();
        Assert.Equal(0, Payload.Run(Launcher, "--package-self-test", report).code);
        string json = File.ReadAllText(report);
        Assert.StartsWith("{\"ok\": true,", json);
        Assert.EndsWith("\"args\": [\"spazio italiano\", \"fine\\\\\", \"una\\\"citazione\", \"caff\\u00e8 \\u2615\", \"https://example.invalid/?x=a&b=c\"]}\n", json);
    }

    static string CopyApp() {
        string copy = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        foreach (string file in Directory.GetFiles(Payload.App, "*", SearchOption.AllDirectories)) {
            string target = copy + file.Substring(Payload.App.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(file, target);
        }
        return copy;
    }

    [Fact]
    public void SelfTestReadsMoreStderrThanThePipeHolds() {
        string copy = CopyApp();
        File.WriteAllText(Path.Combine(copy, "remote_rtc.py"), "import sys\nsys.stderr.write('avviso\\n' * 20000)\n");
        string report = Path.GetTempFileName();
        Assert.Equal(0, Payload.Run(Path.Combine(copy, "Connecting-PC.exe"), "--package-self-test", report).code);
        Assert.StartsWith("{\"ok\": true,", File.ReadAllText(report));
    }

    [Fact]
    public void SelfTestReportsAnIncompletePackage() {
        string copy = CopyApp();
        File.Delete(Path.Combine(copy, "web", "index.html"));
        string report = Path.GetTempFileName();
        Assert.Equal(1, Payload.Run(Path.Combine(copy, "Connecting-PC.exe"), "--package-self-test", report).code);
        Assert.StartsWith("SELF_TEST_FAILED: Il pacchetto non è completo.", File.ReadAllText(report));
    }
}
