using RenvaDor.Core.Models.Startup;

namespace RenvaDor.Core.Abstractions;

/// <summary>已禁用启动项的备份清单。</summary>
public interface IStartupBackupStore
{
    IReadOnlyList<StartupBackupRecord> Load();

    /// <summary>
    /// Both methods deal in the whole list at once, not in single records.
    /// </summary>
    void Save(IReadOnlyList<StartupBackupRecord> records);
}
