using RenvaDor.Core.Models.Cleanup;

namespace RenvaDor.Core.Abstractions;

/// <summary>清理历史记录。</summary>
public interface ICleanupHistoryStore
{
    /// <summary>
    /// Adds one record. The interface offers no way to edit or remove records.
    /// </summary>
    void Append(CleanupHistoryRecord record);
}
