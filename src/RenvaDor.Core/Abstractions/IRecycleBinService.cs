namespace RenvaDor.Core.Abstractions;

/// <summary>系统回收站：查询占用与清空。</summary>
public interface IRecycleBinService
{
    /// <summary>回收站中的项目数与总字节数。</summary>
    (long ItemCount, long SizeBytes) Query();

    /// <summary>不弹系统确认框地清空回收站；失败返回 false 并给出原因。</summary>
    bool Empty(out string? error);
}
