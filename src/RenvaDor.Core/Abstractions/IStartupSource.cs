using RenvaDor.Core.Models.Startup;

namespace RenvaDor.Core.Abstractions;

/// <summary>一种启动项来源（注册表、启动文件夹、计划任务、服务）。</summary>
public interface IStartupSource
{
    StartupSource Kind { get; }

    /// <summary>
    /// Disable may succeed without a backup, so Enable must also cope with a null backup.
    /// </summary>
    IReadOnlyList<StartupItem> Enumerate();

    /// <summary>禁用启动项；成功时可带回用于恢复的备份。</summary>
    StartupDisableOutcome Disable(StartupItem item);

    /// <summary>按备份（可能没有）重新启用启动项。</summary>
    bool Enable(StartupItem item, StartupBackupRecord? backup, out string? error);
}
