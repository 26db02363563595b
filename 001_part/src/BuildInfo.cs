internal static class BuildInfo {
    /// <summary>
    /// Prefix of the release folder name.
    /// </summary>
    public const string Version = "0.7.7-preview";
    /// <summary>
    /// Hex SHA-256 digest for the bundled payload.
    /// </summary>
    public const string PayloadSHA256 = "9143fabdf370b84a1c04f0167b5c0a748060e0bf7ed22e9696416e48f57b5fc0";
}
