namespace RenvaDor.Core.Models;

/// <summary>某一时刻的本机状态，供系统概览与健康评分使用。</summary>
public sealed class SystemSnapshot
{
    public CpuInfo Cpu { get; init; } = new();
    public MemoryInfo Memory { get; init; } = new();
    /// <summary>
    /// Empty when no disks were reported.
    /// </summary>
    public IReadOnlyList<DiskInfo> Disks { get; init; } = Array.Empty<DiskInfo>();
    public int RunningProcesses { get; init; }
    public OsInfo Os { get; init; } = new();
    /// <summary>
    /// Placeholder when the GPU name can't be read.
    /// </summary>
    public string GpuName { get; init; } = "未知显卡";
    public DateTime CapturedAt { get; init; }
}

public sealed class OsInfo
{
    public string Name { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Architecture { get; init; } = string.Empty;
    public string MachineName { get; init; } = string.Empty;
    public string UserName { get; init; } = string.Empty;
    public TimeSpan Uptime { get; init; }
}
