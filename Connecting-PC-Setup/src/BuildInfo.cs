/// <summary>
/// Holds the setup version, which names each release folder, and a SHA-256 payload hash.
/// </summary>
internal static class BuildInfo {
    public const string Version = "0.7.7-preview";
    public const string PayloadSHA256 = "f235b488dcf978d8124a86c9880f8c3ecb2250da79a000d456a61cfd279b2b13";
}
