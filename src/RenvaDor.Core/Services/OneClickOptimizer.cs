/*
 * Runs one-click optimization as a fixed pipeline. It scans cleanup categories, moves the
 * default-selected ones that have files to the recycle bin, trims idle memory, flushes the DNS
 * cache, then reads startup items and ranks up to eight as suggestions. All phases report a rising
 * percentage through one optional progress sink: scanning covers roughly 3–40 and cleaning 42–70.
 * A canceled cleanup returns early with partial totals and skips every later phase. The memory,
 * DNS and startup calls run on the thread pool, and one stopwatch times the whole run for the log
 * and the result.
 */
using System.Diagnostics;
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.Cleanup;
using RenvaDor.Core.Models.OneClick;

namespace RenvaDor.Core.Services;

/// <summary>
/// 一键优化：扫描 → 清理（移入回收站）→ 释放内存 → 刷新 DNS → 检查开机自启项。
/// </summary>
public sealed class OneClickOptimizer : IOneClickOptimizer
{
    /// <summary>
    /// Cap on how many startup items are returned as suggestions.
    /// </summary>
    private const int MaxSuggestions = 8;

    private readonly ICleanupService _cleanupService;
    private readonly IStartupService _startupService;
    private readonly IMemoryReleaser _memoryReleaser;
    private readonly IDnsCacheService _dnsCacheService;
    private readonly IAppLogger _logger;

    public OneClickOptimizer(
        ICleanupService cleanupService,
        IStartupService startupService,
        IMemoryReleaser memoryReleaser,
        IDnsCacheService dnsCacheService,
        IAppLogger logger)
    {
        _cleanupService = cleanupService;
        _startupService = startupService;
        _memoryReleaser = memoryReleaser;
        _dnsCacheService = dnsCacheService;
        _logger = logger;
    }

    /// <summary>
    /// The token reaches scan, clean and memory release directly; the DNS and startup steps get it
    /// only through Task.Run.
    /// </summary>
    public async Task<OneClickResult> RunAsync(
        IProgress<OneClickProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();

        // 1) 扫描：只收默认勾选且有可清理文件的类别
        Report(progress, OneClickPhase.Scanning, 3, "正在扫描可安全清理的内容…");
        var scanResults = await _cleanupService.ScanAllAsync(
            new Progress<CleanupProgress>(item =>
            {
                // 扫描占一键优化总进度的 3% ~ 35%
                var percent = item.Total == 0 ? 5 : 3 + (int)(item.Processed * 32.0 / item.Total);
                Report(progress, OneClickPhase.Scanning, Math.Min(percent, 40), "正在扫描：" + item.CurrentItem);
            }),
            cancellationToken);

        // Only categories that are selected by default and hold files go forward, so optional
        // categories are not cleaned on this path.
        var selected = scanResults
            .Where(result => result.Category.SelectedByDefault && result.HasFiles)
            .ToList();

        Report(progress, OneClickPhase.Scanning, 40, $"扫描完成，{selected.Count} 类可安全清理");

        // 2) 清理：默认走回收站，误触可恢复
        CleanupResult cleanResult;
        if (selected.Count == 0)
        {
            // With nothing to clean, an empty result in recycle-bin mode is used, so the totals
            // read zero and Canceled is false.
            cleanResult = new CleanupResult { Mode = DeleteMode.RecycleBin };
        }
        else
        {
            Report(progress, OneClickPhase.Cleaning, 42, "正在把垃圾文件移入回收站…");
            cleanResult = await _cleanupService.CleanAsync(
                selected,
                DeleteMode.RecycleBin,
                new Progress<CleanupProgress>(item =>
                {
                    // 清理占 42% ~ 70%
                    var percent = item.Total == 0 ? 42 : 42 + (int)(item.Processed * 28.0 / item.Total);
                    Report(progress, OneClickPhase.Cleaning, Math.Min(percent, 70),
                        $"正在清理：{item.Processed:N0} / {item.Total:N0} 个文件");
                }),
                cancellationToken);
        }

        // 清理中途被取消：带着已清理的部分结果返回，不再进入后面的步骤
        if (cleanResult.Canceled)
        {
            // Memory, DNS and startup fields are left unset here, and cleanup failures are
            // reported as SkippedCount.
            return new OneClickResult
            {
                FreedBytes = cleanResult.FreedBytes,
                DeletedCount = cleanResult.DeletedCount,
                SkippedCount = cleanResult.FailureCount,
                CategoryNames = cleanResult.CategoryNames,
                Duration = stopwatch.Elapsed,
                Canceled = true
            };
        }

        // 3) 性能优化：削减闲置工作集（收拢内存刷新）+ 刷新 DNS 解析缓存
        Report(progress, OneClickPhase.Optimizing, 72, "正在释放闲置内存…");
        // 释放闲置工作集会依次读取所有进程的内存计数器、挨个访问大量进程句柄，放到线程池跑，避免点击时卡一下界面
        var memory = await Task.Run(() => _memoryReleaser.Release(cancellationToken), cancellationToken);

        Report(progress, OneClickPhase.Optimizing, 79, "正在刷新 DNS 缓存…");
        // The flush result is only recorded and logged; a false value does not stop the run.
        var dnsFlushed = await Task.Run(() => _dnsCacheService.Flush(), cancellationToken);

        Report(progress, OneClickPhase.Optimizing, 85, "性能优化完成");

        // 4) 检查开机自启项（只读，建议由用户自己决定是否去禁用）
        Report(progress, OneClickPhase.Inspecting, 88, "正在检查开机自启项…");
        // This phase only reads startup items; nothing is disabled here.
        var startupItems = await Task.Run(() => _startupService.Refresh(), cancellationToken);

        // Leaves out disabled and System-risk items, puts the highest numeric risk first, breaks
        // ties by case-insensitive name, and keeps at most MaxSuggestions.
        var suggestions = startupItems
            .Where(item => !item.IsDisabled && item.Risk != Models.Startup.StartupRiskLevel.System)
            .OrderByDescending(item => (int)item.Risk)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .Take(MaxSuggestions)
            .Select(item => new OneClickStartupSuggestion
            {
                Name = item.Name,
                SourceText = item.SourceText,
                RiskText = item.RiskText,
                Risk = item.Risk,
                Command = item.Command
            })
            .ToList();

        // Stopped before logging, so the log and the result report the same duration.
        stopwatch.Stop();
        Report(progress, OneClickPhase.Done, 100, "优化完成");

        _logger.Info(
            $"一键优化完成：释放 {cleanResult.FreedBytes} 字节，删除 {cleanResult.DeletedCount} 个文件，" +
            $"回收内存 {memory.FreedBytes} 字节（{memory.ProcessCount} 个进程），DNS 缓存 {(dnsFlushed ? "已刷新" : "未刷新")}，" +
            $"自启 {startupItems.Count} 项（建议检查 {suggestions.Count} 项），耗时 {stopwatch.Elapsed.TotalSeconds:0.0} 秒");

        return new OneClickResult
        {
            FreedBytes = cleanResult.FreedBytes,
            DeletedCount = cleanResult.DeletedCount,
            SkippedCount = cleanResult.FailureCount,
            MemoryFreedBytes = memory.FreedBytes,
            MemoryProcessCount = memory.ProcessCount,
            DnsFlushed = dnsFlushed,
            CategoryNames = cleanResult.CategoryNames,
            StartupTotalCount = startupItems.Count,
            StartupDisabledCount = startupItems.Count(item => item.IsDisabled),
            Suggestions = suggestions,
            Duration = stopwatch.Elapsed,
            Canceled = cleanResult.Canceled
        };
    }

    /// <summary>
    /// Null-safe helper, so no phase has to check whether a progress sink was supplied.
    /// </summary>
    private static void Report(IProgress<OneClickProgress>? progress, OneClickPhase phase, int percent, string message)
    {
        progress?.Report(new OneClickProgress(phase, percent, message));
    }
}
