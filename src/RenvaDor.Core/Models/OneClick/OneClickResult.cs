using RenvaDor.Core.Models.Startup;

namespace RenvaDor.Core.Models.OneClick;

/// <summary>一键优化的阶段。</summary>
public enum OneClickPhase
{
    Scanning,
    Cleaning,
    Optimizing,
    Inspecting,
    Done
}

/// <summary>一键优化进度。</summary>
public sealed record OneClickProgress(OneClickPhase Phase, int Percent, string Message);

/// <summary>一键优化结果。</summary>
public sealed class OneClickResult
{
    /// <summary>
    /// Disk space from cleaning. Memory trimmed is reported separately in MemoryFreedBytes.
    /// </summary>
    public long FreedBytes { get; init; }
    public int DeletedCount { get; init; }
    public int SkippedCount { get; init; }
    public long MemoryFreedBytes { get; init; }
    public int MemoryProcessCount { get; init; }
    public bool DnsFlushed { get; init; }
    public IReadOnlyList<string> CategoryNames { get; init; } = Array.Empty<string>();
    public int StartupTotalCount { get; init; }
    public int StartupDisabledCount { get; init; }
    public IReadOnlyList<OneClickStartupSuggestion> Suggestions { get; init; } = Array.Empty<OneClickStartupSuggestion>();
    public TimeSpan Duration { get; init; }
    public bool Canceled { get; init; }
}

/// <summary>建议用户检查的开机自启项（只读建议，不自动改动）。</summary>
public sealed class OneClickStartupSuggestion
{
    public string Name { get; init; } = string.Empty;
    public string SourceText { get; init; } = string.Empty;
    public string RiskText { get; init; } = string.Empty;
    public StartupRiskLevel Risk { get; init; }
    public string Command { get; init; } = string.Empty;
}

/// <summary>释放闲置内存的结果。</summary>
public sealed class MemoryReleaseResult
{
    /// <summary>
    /// ProcessCount is the number of processes whose working set was trimmed.
    /// </summary>
    public long FreedBytes { get; init; }
    public int ProcessCount { get; init; }
}
