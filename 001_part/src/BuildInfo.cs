internal static class BuildInfo {
    /// <summary>
    /// Prefix of the release folder name.
    /// </summary>
    public const string Version = "0.7.7-preview";
    /// <summary>
    /// Hex SHA-256 digest for the bundled payload.
    /// </summary>
    public const string PayloadSHA256 = "64d11dd47193a30ba7719cc84bb0bf6f711ac812261fd9a7069da5643722f67f";
}
