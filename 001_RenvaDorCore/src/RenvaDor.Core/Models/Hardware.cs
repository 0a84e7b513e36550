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
