namespace OpenBveTextureTools.Core {
    /// <summary>Progress reported while enumerating and reading texture dimensions.</summary>
    public sealed record ScanProgress(int ProcessedTextures);
}
