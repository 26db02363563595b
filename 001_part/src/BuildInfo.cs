internal static class BuildInfo {
    /// <summary>
    /// Prefix of the release folder name.
    /// </summary>
    public const string Version = "0.7.7-preview";
    /// <summary>
    /// Hex SHA-256 digest for the bundled payload.
    /// </summary>
    public const string PayloadSHA256 = "c3a7f92b70381f4608cbb09a16024822fce05e2b195a12565f4099b501ba4870";
}
