namespace RenvaDor.Core.Models.Cleanup;

/// <summary>一类可清理的内容。</summary>
public sealed class CleanupCategory
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public CleanupRiskLevel Risk { get; init; }
    /// <summary>
    /// Set when cleaning this category needs administrator rights.
    /// </summary>
    public bool RequiresAdministrator { get; init; }
    /// <summary>是否默认勾选（一键优化也只清理这些类别）。</summary>
    public bool SelectedByDefault { get; init; }
}

/// <summary>清理风险等级。</summary>
public enum CleanupRiskLevel
{
    /// <summary>
    /// Declared from least to most risky.
    /// </summary>
    Safe,
    Cautious,
    High
}
