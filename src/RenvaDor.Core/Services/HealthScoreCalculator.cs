/*
 * Turns a system snapshot into one 0–100 health score and a level from four metric scores. Each
 * metric maps its raw reading linearly onto 0–100, clamps it, and carries its own weight; Evaluate
 * takes the weighted average of the four and maps the result to a level. When a reading is
 * missing, disk and memory fall back to a fixed 70 rather than failing.
 */
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Formatting;
using RenvaDor.Core.Models;

namespace RenvaDor.Core.Services;

/// <summary>
/// 默认健康评分实现：磁盘空间 35 + 内存压力 30 + CPU 负载 20 + 持续运行 15 = 100。
/// 各指标先把原始读数线性映射为 0–100 的分数，再做加权平均。
/// </summary>
public sealed class HealthScoreCalculator : IHealthScoreCalculator
{
    public HealthScore Evaluate(SystemSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var metrics = new[]
        {
            EvaluateDisk(snapshot),
            EvaluateMemory(snapshot),
            EvaluateCpu(snapshot),
            EvaluateUptime(snapshot)
        };

        // The weights add up to 100, but dividing by their sum keeps the average correct if they
        // change.
        var weightSum = metrics.Sum(metric => metric.Weight);
        var weighted = metrics.Sum(metric => (double)metric.Score * metric.Weight);
        // Example: disk 100, memory 50, CPU 100, uptime 40 gives (3500 + 1500 + 2000 + 600) / 100
        // = 76, which is Good.
        var score = (int)Math.Round(Math.Clamp(weighted / weightSum, 0, 100));

        return new HealthScore
        {
            Score = score,
            Level = ToLevel(score),
            Metrics = metrics
        };
    }

    /// <summary>磁盘空间权重。</summary>
    public const int DiskWeight = 35;

    /// <summary>内存压力权重。</summary>
    public const int MemoryWeight = 30;

    /// <summary>CPU 负载权重。</summary>
    public const int CpuWeight = 20;

    /// <summary>持续运行时间权重。</summary>
    public const int UptimeWeight = 15;

    private static HealthMetric EvaluateDisk(SystemSnapshot snapshot)
    {
        // 评分口径：最满那块盘决定得分（最坏优先）。
        var disks = snapshot.Disks.Where(d => d.TotalBytes > 0).ToList();
        if (disks.Count == 0)
        {
            return new HealthMetric { Key = "disk", Label = "磁盘空间", Score = 70, Weight = DiskWeight, Detail = "未检测到可用磁盘" };
        }

        // The lowest free percentage wins, even on a small drive.
        var worst = disks.OrderBy(d => d.FreePercent).First();
        // 3% free scores 0, 20% scores 100, and 11.5% scores (8.5 / 17) × 100 = 50.
        var score = (int)Math.Round(Math.Clamp((worst.FreePercent - 3) / 17 * 100, 0, 100));
        return new HealthMetric
        {
            Key = "disk",
            Label = "磁盘空间",
            Score = score,
            Weight = DiskWeight,
            Detail = $"{worst.Drive} 剩余 {SizeFormatter.Format(worst.FreeBytes)}，占总量 {worst.FreePercent:0.0}%"
        };
    }

    private static HealthMetric EvaluateMemory(SystemSnapshot snapshot)
    {
        var memory = snapshot.Memory;
        // A zero total would make the available percentage meaningless, so the neutral 70 is used
        // instead.
        if (memory.TotalBytes == 0)
        {
            return new HealthMetric { Key = "memory", Label = "内存压力", Score = 70, Weight = MemoryWeight, Detail = "无法读取内存信息" };
        }

        // 8% available scores 0, 40% scores 100, and 24% scores 50.
        var score = (int)Math.Round(Math.Clamp((memory.AvailablePercent - 8) / 32 * 100, 0, 100));
        return new HealthMetric
        {
            Key = "memory",
            Label = "内存压力",
            Score = score,
            Weight = MemoryWeight,
            Detail = $"已用 {SizeFormatter.Format(memory.UsedBytes)} / {SizeFormatter.Format(memory.TotalBytes)}（{memory.UsagePercent:0.0}%）"
        };
    }

    private static HealthMetric EvaluateCpu(SystemSnapshot snapshot)
    {
        var cpu = snapshot.Cpu;
        // 10% 以下一律视为满分；超出部分每 1% 扣 1.25 分。
        var score = (int)Math.Round(Math.Clamp(100 - Math.Max(0, cpu.UsagePercent - 10) * 1.25, 0, 100));
        var detail = $"当前占用 {cpu.UsagePercent:0.0}%";
        // The temperature is shown only when it is present and positive; it never affects the
        // score.
        if (cpu.TemperatureCelsius is { } temperature && temperature > 0)
        {
            detail += $"，温度 {temperature:0}℃";
        }

        return new HealthMetric { Key = "cpu", Label = "CPU 负载", Score = score, Weight = CpuWeight, Detail = detail };
    }

    private static HealthMetric EvaluateUptime(SystemSnapshot snapshot)
    {
        var uptime = snapshot.Os.Uptime;
        var days = Math.Max(0, uptime.TotalDays);
        // 3 天内满分，之后每多运行一天扣 5 分，最低 40。
        var score = (int)Math.Round(Math.Clamp(100 - Math.Max(0, days - 3) * 5, 40, 100));
        return new HealthMetric
        {
            Key = "uptime",
            Label = "持续运行",
            Score = score,
            Weight = UptimeWeight,
            Detail = $"已连续运行 {uptime.Days} 天 {uptime.Hours} 小时"
        };
    }

    /// <summary>
    /// Thresholds are checked top-down, so 85 and above is Excellent, 70–84 Good, 50–69 Fair, and
    /// the rest Poor.
    /// </summary>
    private static HealthLevel ToLevel(int score) => score switch
    {
        >= 85 => HealthLevel.Excellent,
        >= 70 => HealthLevel.Good,
        >= 50 => HealthLevel.Fair,
        _ => HealthLevel.Poor
    };
}
