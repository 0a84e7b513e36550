using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.Cleanup;

namespace RenvaDor.Platform.Storage;

/// <summary>清理历史，每次清理追加一条到 JSON 文件。</summary>
public sealed class JsonCleanupHistoryStore : ICleanupHistoryStore
{
    private readonly string _filePath;

    public JsonCleanupHistoryStore(string filePath) => _filePath = filePath;

    /// <summary>
    /// Every append reads and rewrites the whole file, so its cost grows with the length of the
    /// history.
    /// </summary>
    public void Append(CleanupHistoryRecord record)
    {
        var records = JsonListFile.Read<CleanupHistoryRecord>(_filePath);
        records.Add(record);
        JsonListFile.Write(_filePath, records);
    }
}
