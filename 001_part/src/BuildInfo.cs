internal static class BuildInfo {
    /// <summary>
    /// Prefix of the release folder name.
    /// </summary>
    public const string Version = "0.7.7-preview";
    /// <summary>
    /// Hex SHA-256 digest for the bundled payload.
    /// </summary>
    public const string PayloadSHA256 = "38bedc62effb271b9fde1d448da2f486c4c7fbc471138aa31181a5fdc688fbfb";
}
