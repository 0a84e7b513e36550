using RenvaDor.Core.Models.Cleanup;

namespace RenvaDor.Core.Abstractions;

/// <summary>删除单个文件：移入回收站或永久删除。</summary>
public interface IFileDisposer
{
    /// <summary>成功返回 true；失败返回 false 并给出原因。</summary>
    bool TryDelete(string path, DeleteMode mode, out string? error);
}
