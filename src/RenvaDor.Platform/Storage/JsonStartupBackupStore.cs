/*
 * Persists the list of backup records for disabled startup items as JSON at one fixed path, and
 * hands every load and save to JsonListFile.
 */
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.Startup;

namespace RenvaDor.Platform.Storage;

/// <summary>已禁用启动项的备份清单，保存为 JSON 文件。</summary>
public sealed class JsonStartupBackupStore : IStartupBackupStore
{
    private readonly string _filePath;

    public JsonStartupBackupStore(string filePath) => _filePath = filePath;

    public IReadOnlyList<StartupBackupRecord> Load() => JsonListFile.Read<StartupBackupRecord>(_filePath);

    public void Save(IReadOnlyList<StartupBackupRecord> records) => JsonListFile.Write(_filePath, records);
}
