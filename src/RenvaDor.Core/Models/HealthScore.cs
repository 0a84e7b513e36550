namespace RenvaDor.Core.Models;

/// <summary>系统健康评分（0–100）及其各项指标。</summary>
public sealed class HealthScore
{
    /// <summary>
    /// Level is stored alongside Score rather than derived from it here.
    /// </summary>
    public int Score { get; init; }
    public HealthLevel Level { get; init; }
    public IReadOnlyList<HealthMetric> Metrics { get; init; } = Array.Empty<HealthMetric>();
}

/// <summary>参与评分的一项指标。</summary>
public sealed class HealthMetric
{
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public int Score { get; init; }
    public int Weight { get; init; }
    public string Detail { get; init; } = string.Empty;
}

/// <summary>
/// Ordered from worst to best.
/// </summary>
public enum HealthLevel
{
    Poor,
    Fair,
    Good,
    Excellent
}
