namespace RenvaDor.Core.Abstractions;

/// <summary>DNS 解析缓存。</summary>
public interface IDnsCacheService
{
    /// <summary>清空 DNS 解析缓存，返回是否成功。</summary>
    bool Flush();
}
