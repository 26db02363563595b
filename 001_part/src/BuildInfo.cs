internal static class BuildInfo {
    /// <summary>
    /// Prefix of the release folder name.
    /// </summary>
    public const string Version = "0.7.7-preview";
    /// <summary>
    /// Hex SHA-256 digest for the bundled payload.
    /// </summary>
    public const string PayloadSHA256 = "35d67cf125f44c107b3e1666f7974192329ffdf75b223b250256dcb2ca6bbcd4";
}
