/*
 * Tests HealthScoreCalculator.Evaluate on hand-built snapshots. It checks how the disk, memory,
 * CPU and uptime metrics are weighted into the overall score and level, that the fullest disk
 * decides the disk metric, the default score for missing readings, and the CPU detail text.
 */
using RenvaDor.Core.Models;
using RenvaDor.Core.Services;

namespace RenvaDor.Tests.Core;

public sealed class HealthScoreCalculatorTests
{
    /// <summary>
    /// Total memory is fixed at 1000 bytes, so availableMemory reads as tenths of a percent. For
    /// example, 50 means 5% available.
    /// </summary>
    private static SystemSnapshot Snapshot(IReadOnlyList<DiskInfo> disks, ulong availableMemory, double cpu, double uptimeDays) => new()
    {
        Cpu = new CpuInfo { UsagePercent = cpu },
        Memory = new MemoryInfo { TotalBytes = 1000, AvailableBytes = availableMemory },
        Disks = disks,
        Os = new OsInfo { Uptime = TimeSpan.FromDays(uptimeDays) }
    };

    [Fact]
    public void Evaluate_WeighsEachMetricIntoTheScoreAndLevel()
    {
        // 磁盘满分、内存吃紧 0 分、CPU 满分、运行 20 天触底 40 分：(35×100 + 30×0 + 20×100 + 15×40) / 100 = 61
        var snapshot = Snapshot(
            new[] { new DiskInfo { Drive = "C:", TotalBytes = 100, FreeBytes = 50, IsSystemDrive = true } },
            availableMemory: 50, cpu: 10, uptimeDays: 20);

        var health = new HealthScoreCalculator().Evaluate(snapshot);

        Assert.Equal(61, health.Score);
        Assert.Equal(HealthLevel.Fair, health.Level);
        // The metrics come in the order disk, memory, CPU, uptime, matching the weighted sum
        // above. Their weights add up to 100, so the score is a weighted average.
        Assert.Equal(new[] { 100, 0, 100, 40 }, health.Metrics.Select(metric => metric.Score));
        Assert.Equal(100, health.Metrics.Sum(metric => metric.Weight));
    }

    [Fact]
    public void Evaluate_TheFullestDiskDecidesAndMissingReadingsScoreSeventy()
    {
        var calculator = new HealthScoreCalculator();
        var disks = new[]
        {
            new DiskInfo { Drive = "C:", TotalBytes = 100, FreeBytes = 60 },
            new DiskInfo { Drive = "D:", TotalBytes = 100, FreeBytes = 3 },
            new DiskInfo { Drive = "E:", TotalBytes = 0 }
        };

        // C: is 40% used, D: is 97% used and E: has zero size. D: decides with score 0, and the
        // zero-size E: is not the one chosen.
        var worst = calculator.Evaluate(Snapshot(disks, 500, 0, 0)).Metrics.Single(metric => metric.Key == "disk");
        Assert.Equal(0, worst.Score);
        Assert.StartsWith("D:", worst.Detail);

        // An empty snapshot has no disks and no memory totals, and both of those metrics fall back
        // to a score of 70.
        var unknown = calculator.Evaluate(new SystemSnapshot());
        Assert.Equal(70, unknown.Metrics.Single(metric => metric.Key == "disk").Score);
        Assert.Equal(70, unknown.Metrics.Single(metric => metric.Key == "memory").Score);
    }

    [Fact]
    public void Evaluate_CpuAboveTenPercentLosesPointsAndShowsTemperature()
    {
        var snapshot = new SystemSnapshot
        {
            Cpu = new CpuInfo { UsagePercent = 50, TemperatureCelsius = 61 },
            Memory = new MemoryInfo { TotalBytes = 1000, AvailableBytes = 500 }
        };

        var cpu = new HealthScoreCalculator().Evaluate(snapshot).Metrics.Single(metric => metric.Key == "cpu");

        // Usage of 50% leaves 50 points, and the detail string carries the temperature reading.
        Assert.Equal(50, cpu.Score);
        Assert.Contains("温度 61℃", cpu.Detail);
    }
}
