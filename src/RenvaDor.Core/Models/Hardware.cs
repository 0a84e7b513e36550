/*
 * Plain hardware snapshot models for CPU, memory and disk. Memory and disk percentages are
 * computed on each read, and a zero total gives 0 instead of dividing by zero.
 */
namespace RenvaDor.Core.Models;

public sealed class CpuInfo
{
    public string Name { get; init; } = "未知处理器";
    public int PhysicalCores { get; init; }
    public int LogicalProcessors { get; init; }
    public int MaxClockMhz { get; init; }
    public double UsagePercent { get; init; }
    public double? TemperatureCelsius { get; init; }
}

public sealed class MemoryInfo
{
    public ulong TotalBytes { get; init; }
    public ulong AvailableBytes { get; init; }
    /// <summary>
    /// Clamped to 0 when available exceeds total, so the unsigned subtraction cannot wrap around;
    /// e.g. total 8 GB with 3 GB available gives 5 GB used.
    /// </summary>
    public ulong UsedBytes => TotalBytes > AvailableBytes ? TotalBytes - AvailableBytes : 0;
    public double UsagePercent => TotalBytes == 0 ? 0 : UsedBytes * 100.0 / TotalBytes;
    public double AvailablePercent => TotalBytes == 0 ? 0 : AvailableBytes * 100.0 / TotalBytes;
}

public sealed class DiskInfo
{
    /// <summary>盘符，如 “C:”。</summary>
    public string Drive { get; init; } = string.Empty;
    public long TotalBytes { get; init; }
    public long FreeBytes { get; init; }
    public bool IsSystemDrive { get; init; }
    /// <summary>显示名：系统盘带标注，如 “C:（系统盘）”。</summary>
    public string DisplayName => IsSystemDrive ? Drive + "（系统盘）" : Drive;
    public double FreePercent => TotalBytes <= 0 ? 0 : FreeBytes * 100.0 / TotalBytes;
    /// <summary>
    /// Derived from FreePercent, so the two add to 100 whenever the total is positive.
    /// </summary>
    public double UsedPercent => TotalBytes <= 0 ? 0 : 100 - FreePercent;
}
