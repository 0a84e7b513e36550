namespace RenvaDor.Core.Models.Cleanup;

/// <summary>一个类别的扫描结果（清理预览）。</summary>
public sealed class CleanupScanResult
{
    public CleanupCategory Category { get; init; } = new();
    public IReadOnlyList<CleanupFileEntry> Files { get; init; } = Array.Empty<CleanupFileEntry>();
    public long TotalBytes { get; init; }
    /// <summary>
    /// Files skipped during the scan; they are not in Files.
    /// </summary>
    public int SkippedCount { get; init; }
    /// <summary>文件数达到上限、扫描提前结束。</summary>
    public bool IsTruncated { get; init; }
    public TimeSpan Duration { get; init; }
    /// <summary>
    /// True only if at least one file is listed.
    /// </summary>
    public bool HasFiles => Files.Count > 0;
}

/// <summary>
/// One candidate file with its size as seen by the scan.
/// </summary>
public sealed class CleanupFileEntry
{
    public string Path { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
}

/// <summary>扫描或清理进度：已处理数、总数与当前项。</summary>
public sealed record CleanupProgress(int Processed, int Total, string CurrentItem);
