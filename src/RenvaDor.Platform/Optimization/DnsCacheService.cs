using System.Runtime.InteropServices;
using RenvaDor.Core.Abstractions;

namespace RenvaDor.Platform.Optimization;

/// <summary>经 dnsapi 的 DnsFlushResolverCache 清空 DNS 解析缓存（与 ipconfig /flushdns 相同）。</summary>
public sealed class DnsCacheService : IDnsCacheService
{
    public bool Flush()
    {
        try
        {
            return DnsFlushResolverCache();
        }
        catch (Exception)
        {
            // A missing dnsapi.dll or entry point reports false instead of throwing.
            return false;
        }
    }

    [DllImport("dnsapi.dll")]
    private static extern bool DnsFlushResolverCache();
}
