namespace RenvaDor.Core.Models.Cleanup;

/// <summary>删除方式。</summary>
public enum DeleteMode
{
    /// <summary>
    /// RecycleBin leaves deleted files recoverable; Permanent does not.
    /// </summary>
    RecycleBin,
    Permanent
}

/// <summary>一次清理的结果。</summary>
public sealed class CleanupResult
{
    public long FreedBytes { get; init; }
    public int DeletedCount { get; init; }
    public IReadOnlyList<CleanupFailure> Failures { get; init; } = Array.Empty<CleanupFailure>();
    /// <summary>
    /// Derived from Failures, so the count always matches the list.
    /// </summary>
    public int FailureCount => Failures.Count;
    public IReadOnlyList<string> CategoryNames { get; init; } = Array.Empty<string>();
    public TimeSpan Duration { get; init; }
    public DeleteMode Mode { get; init; }
    /// <summary>
    /// Set when the run was canceled before finishing.
    /// </summary>
    public bool Canceled { get; init; }
}

/// <summary>未能删除的文件及原因。</summary>
public sealed class CleanupFailure
{
    public string Path { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
}

/// <summary>清理历史中的一条记录。</summary>
public sealed class CleanupHistoryRecord
{
    /// <summary>
    /// A history record keeps only FailureCount, not the failed paths or reasons.
    /// </summary>
    public DateTime Timestamp { get; init; }
    public DeleteMode Mode { get; init; }
    public long FreedBytes { get; init; }
    public int DeletedCount { get; init; }
    public int FailureCount { get; init; }
    public IReadOnlyList<string> CategoryNames { get; init; } = Array.Empty<string>();
}
