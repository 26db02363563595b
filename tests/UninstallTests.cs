using System.IO;
using Xunit;

public class UninstallTests {
    [Fact]
    public void SelfTestChecksTheRemovalRules() {
        string report = Path.GetTempFileName();
        Assert.Equal(0, Payload.Run(Path.Combine(Payload.App, "Uninstall.exe"), "--self-test", report).code);
        Assert.StartsWith("{\"ok\":true,\"checks\":26,", File.ReadAllText(report));
    }
}
