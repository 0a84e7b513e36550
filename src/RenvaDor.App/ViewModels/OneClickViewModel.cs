/*
 * Runs a three-step one-click optimization: the user confirms, the injected optimizer runs with
 * progress reporting and a cancellation token, and the outcome is turned into display text and a
 * suggestion list. RunAsync owns the run's lifetime and creates the cancellation source that
 * CancelRun signals. ShowResult is called only after a run completes without throwing. IsRunning
 * is raised for the whole run and cleared in finally, whether the run succeeds, is cancelled or
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaDor.App.Abstractions;
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Formatting;
using RenvaDor.Core.Models.OneClick;

namespace RenvaDor.App.ViewModels;

public sealed partial class OneClickViewModel : ObservableObject
{
    private readonly IOneClickOptimizer _optimizer;
    private readonly IDialogService _dialogService;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Non-null only while a run is in progress. CancelRun signals it, and RunAsync disposes and
    /// clears it in finally, so a cancel after the run has ended does nothing.
    /// </summary>
    private CancellationTokenSource? _runCancellation;

    public OneClickViewModel(IOneClickOptimizer optimizer, IDialogService dialogService, IAppLogger logger)
    {
        _optimizer = optimizer;
        _dialogService = dialogService;
        _logger = logger;
    }

    public ObservableCollection<OneClickStartupSuggestion> Suggestions { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanRun)), NotifyPropertyChangedFor(nameof(CanCancel))]
    private bool _isRunning;

    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private bool _hasResult;

    [ObservableProperty]
    private bool _hasSuggestions;

    [RelayCommand]
    private async Task RunAsync()
    {
        // Stops a second run from starting while one is already in progress.
        if (IsRunning)
        {
            return;
        }

        var confirmed = _dialogService.Confirm(
            title: "开始一键优化",
            message: "将执行三步操作：\n\n1. 清理安全类垃圾文件（自动移入回收站，可还原）\n2. 释放闲置内存并刷新 DNS 缓存（不结束任何进程）\n3. 体检开机自启项并给出建议（不会自动改动任何启动项）\n\n确认开始？",
            confirmText: "开始优化",
            danger: false);

        if (!confirmed)
        {
            return;
        }

        _logger.Info("开始一键优化");
        // Created after confirmation and before the try block, so the finally block always has a
        // source to dispose.
        _runCancellation = new CancellationTokenSource();

        try
        {
            IsRunning = true;
            HasResult = false;
            ProgressPercent = 0d;
            ProgressText = "正在准备…";

            // Progress<T> captures the synchronization context that is current when it is
            // constructed. Building it here, on the command's calling thread, makes each report
            // come back to that thread before the bound properties are set.
            var progress = new Progress<OneClickProgress>(item =>
            {
                ProgressPercent = item.Percent;
                ProgressText = item.Message;
            });

            var result = await _optimizer.RunAsync(progress, _runCancellation.Token);
            ShowResult(result);
            HasResult = true;
            // A cancelled run can end in two ways: the optimizer returns a partial result with
            // Canceled set, giving the "interrupted" text, or it throws
            // OperationCanceledException, which the catch below handles.
            StatusText = result.Canceled ? "一键优化已中断" : "一键优化完成";
        }
        catch (OperationCanceledException)
        {
            StatusText = "一键优化已取消";
        }
        catch (Exception ex)
        {
            _logger.Error("一键优化失败", ex);
            StatusText = "一键优化失败：" + ex.Message;
        }
        finally
        {
            // Clearing _runCancellation after disposing it turns a late CancelRun into a no-op on
            // null instead of a call on a disposed source.
            IsRunning = false;
            _runCancellation!.Dispose();
            _runCancellation = null;
        }
    }

    [RelayCommand]
    private void CancelRun()
    {
        _runCancellation?.Cancel();
    }

    /// <summary>
    /// Builds the summary line from only the parts that apply, joined with " · ". For example, 1234
    /// deleted files, no memory processes, DNS flushed, nothing skipped, no categories and 3.46 s
    /// gives "删除 1,234 个文件（已移入回收站） · DNS 缓存已刷新 · 耗时 3.5 秒" under a culture that groups digits with
    /// commas.
    /// </summary>
    private void ShowResult(OneClickResult result)
    {
        ResultTitle = result.Canceled
            ? $"优化已中断，本次释放 {SizeFormatter.Format(result.FreedBytes)}"
            : $"优化完成，共释放 {SizeFormatter.Format(result.FreedBytes)}";

        var details = new List<string> { $"删除 {result.DeletedCount:N0} 个文件（已移入回收站）" };
        if (result.MemoryProcessCount > 0)
        {
            details.Add($"释放内存 {SizeFormatter.Format(result.MemoryFreedBytes)}（{result.MemoryProcessCount} 个进程）");
        }
        if (result.DnsFlushed)
        {
            details.Add("DNS 缓存已刷新");
        }
        if (result.SkippedCount > 0)
        {
            details.Add($"跳过 {result.SkippedCount} 项");
        }
        if (result.CategoryNames.Count > 0)
        {
            details.Add($"涉及 {string.Join("、", result.CategoryNames)}");
        }
        details.Add($"耗时 {result.Duration.TotalSeconds:0.0} 秒");
        ResultDetail = string.Join(" · ", details);

        FreedBytesText = SizeFormatter.Format(result.FreedBytes);
        DeletedCountText = result.DeletedCount.ToString("N0");
        MemoryFreedText = SizeFormatter.Format(result.MemoryFreedBytes);
        StartupSummaryText = $"共发现 {result.StartupTotalCount} 项自启内容，其中 {result.StartupDisabledCount} 项已禁用";

        // The collection is get-only and bound, so it is refilled in place rather than replaced.
        // HasSuggestions is set after the loop so it matches the final count.
        Suggestions.Clear();
        foreach (var suggestion in result.Suggestions)
        {
            Suggestions.Add(suggestion);
        }
        HasSuggestions = Suggestions.Count > 0;
    }
}
