namespace RenvaDor.Core.Models.Startup;

/// <summary>一个开机自启项。</summary>
public sealed class StartupItem
{
    /// <summary>来源内唯一的编号，带来源前缀（如 “Folder:”）。</summary>
    public string Id { get; init; } = string.Empty;
    public StartupSource Source { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Command { get; init; } = string.Empty;
    public string? Publisher { get; init; }
    public string Location { get; init; } = string.Empty;
    public string? Detail { get; init; }
    public StartupRiskLevel Risk { get; init; }
    public bool RequiresAdministrator { get; init; }
    public bool IsDisabled { get; init; }

    /// <summary>
    /// Any value not listed, including Service, shows as "系统服务".
    /// </summary>
    public string SourceText => Source switch
    {
        StartupSource.RegistryRun => "注册表",
        StartupSource.Folder => "启动文件夹",
        StartupSource.ScheduledTask => "计划任务",
        _ => "系统服务"
    };

    /// <summary>
    /// Low, and any value not listed, shows as safe to disable.
    /// </summary>
    public string RiskText => Risk switch
    {
        StartupRiskLevel.System => "系统必需",
        StartupRiskLevel.High => "不建议禁用",
        StartupRiskLevel.Medium => "谨慎禁用",
        _ => "可安全禁用"
    };
}

/// <summary>启动项来源，按界面列出的先后排列。</summary>
public enum StartupSource
{
    RegistryRun,
    Folder,
    ScheduledTask,
    Service
}

/// <summary>
/// 禁用该启动项的风险，从最不能动（System）到最可放心禁用（Low）排列：
/// 数值越大越适合建议用户禁用。
/// </summary>
public enum StartupRiskLevel
{
    /// <summary>
    /// Declared order matters: the summary states that larger values are better candidates for
    /// disabling.
    /// </summary>
    System,
    High,
    Medium,
    Low
}

/// <summary>已禁用启动项的备份：恢复时由原来源按 <see cref="RestorePayload"/> 还原。</summary>
public sealed class StartupBackupRecord
{
    public StartupItem Item { get; init; } = new();
    /// <summary>
    /// Opaque here; only the source that disabled the item interprets it.
    /// </summary>
    public string RestorePayload { get; init; } = string.Empty;
    public DateTime DisabledAt { get; init; }
}

/// <summary>禁用启动项的结果。</summary>
public sealed class StartupDisableOutcome
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public StartupBackupRecord? Backup { get; init; }

    /// <summary>
    /// Backup is optional; a successful disable may carry none.
    /// </summary>
    public static StartupDisableOutcome Ok(StartupBackupRecord? backup = null) => new() { Success = true, Backup = backup };

    /// <summary>
    /// Only Error is set, so Success stays false and Backup null.
    /// </summary>
    public static StartupDisableOutcome Fail(string error) => new() { Error = error };
}
