namespace SwtorLauncher;

/// <summary>Progress report from an install or verification pass.</summary>
public sealed record ProgressInfo(string Phase, long DoneBytes, long TotalBytes,
    int DoneFiles, int TotalFiles, double BytesPerSecond, string? Current);

/// <summary>Outcome of <see cref="GameFiles.VerifyAsync"/>: what doesn't match.</summary>
public sealed record VerifyResult(string ManifestId, List<ManifestFile> Bad,
    long BadBytes, int Checked)
{
    /// <summary>
    /// A pass that checked zero files also counts as Ok.
    /// </summary>
    public bool Ok => Bad.Count == 0;
}
