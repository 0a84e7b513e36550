/*
 * Runs the cleanup screen: a scan asks the cleanup service for per-category results and turns each
 * into a selectable category view model, and a clean sends the selected results to the service for
 * recycle-bin or permanent deletion after the user confirms. After a clean, the result summary is
 * shown, a history record is appended, the recycle-bin status is refreshed and, if the run
 * completed, a fresh scan follows. The flags IsScanning, IsCleaning and IsEmptyingRecycleBin are
 * the shared busy state. The computed Can* properties are derived from them and re-raised through
 * the generated change hooks at the end of the class.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaDor.App.Abstractions;
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Formatting;
using RenvaDor.Core.Models.Cleanup;

namespace RenvaDor.App.ViewModels;

public sealed partial class CleanupViewModel : ObservableObject
{
    private readonly ICleanupService _cleanupService;
    private readonly IRecycleBinService _recycleBinService;
    private readonly ICleanupHistoryStore _historyStore;
    private readonly IDialogService _dialogService;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Non-null only while CleanAsync is running, so CancelClean does nothing at any other time.
    /// </summary>
    private CancellationTokenSource? _cleanCancellation;

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private bool _isCleaning;

    [ObservableProperty]
    private bool _hasScanned;

    [ObservableProperty]
    private string _statusText = "点击「开始扫描」统计可清理的空间";

    [ObservableProperty]
    private string _selectedSizeText = "0 B";

    [ObservableProperty]
    private int _selectedFileCount;

    [ObservableProperty]
    private string _selectionSummary = "未选择任何清理项";

    [ObservableProperty]
    private bool _isPermanentDelete;

    [ObservableProperty]
    private bool _hasResult;

    [ObservableProperty]
    private string _resultTitle = string.Empty;

    [ObservableProperty]
    private string _resultDetail = string.Empty;

    [ObservableProperty]
    private bool _hasFailures;

    [ObservableProperty]
    private string _recycleBinText = "正在读取…";

    [ObservableProperty]
    private bool _hasRecycleBinContent;

    [ObservableProperty]
    private bool _isEmptyingRecycleBin;

    /// <summary>
    /// Kept in the 0–100 range by both progress callbacks.
    /// </summary>
    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private string _progressText = string.Empty;

    public ObservableCollection<CleanupCategoryViewModel> Categories { get; } = [];

    public ObservableCollection<CleanupFailure> Failures { get; } = [];

    public CleanupViewModel(
        ICleanupService cleanupService,
        IRecycleBinService recycleBinService,
        ICleanupHistoryStore historyStore,
        IDialogService dialogService,
        IAppLogger logger)
    {
        _cleanupService = cleanupService;
        _recycleBinService = recycleBinService;
        _historyStore = historyStore;
        _dialogService = dialogService;
        _logger = logger;

        // Started without awaiting. This is safe to discard because RefreshRecycleBinAsync catches
        // every exception itself.
        _ = RefreshRecycleBinAsync();
    }

    /// <summary>
    /// These computed properties have no backing fields, so bindings only update when
    /// NotifyBusyStateChanged or a partial change hook raises them explicitly.
    /// </summary>
    public bool IsBusy => IsScanning || IsCleaning;

    public bool IsAnyOperation => IsBusy || IsEmptyingRecycleBin;

    public bool IsProgressVisible => IsBusy;

    public bool CanScan => !IsAnyOperation;

    /// <summary>
    /// Also depends on SelectedFileCount, which is re-raised by OnSelectedFileCountChanged.
    /// </summary>
    public bool CanClean => !IsAnyOperation && SelectedFileCount > 0;

    public bool CanCancel => IsCleaning;

    public bool CanOpenRecycleBin => !IsEmptyingRecycleBin;

    public bool CanEmptyRecycleBin => HasRecycleBinContent && !IsAnyOperation;

    /// <summary>
    /// Separates "scanned and found nothing" from "not scanned yet". It must be raised by hand
    /// because Categories.Count is not an observable property here.
    /// </summary>
    public bool ShowEmptyState => HasScanned && Categories.Count == 0;

    [RelayCommand]
    private async Task ScanAsync()
    {
        // Also reached from CleanAsync's follow-up scan, which passes this check because
        // IsCleaning has already been reset by then.
        if (IsAnyOperation)
        {
            return;
        }

        var stopwatch = Stopwatch.StartNew();
        try
        {
            IsScanning = true;
            StatusText = "正在扫描…";
            ProgressPercent = 0;
            ProgressText = "正在准备扫描…";

            // Progress<T> posts each report to the synchronization context captured when it is
            // constructed, so creating it here keeps the property updates on the UI thread.
            var progress = new Progress<CleanupProgress>(item =>
            {
                // For example, 3 of 12 categories processed gives 25. With a Total of 0, 0 * 100.0
                // / 0 would be NaN, so it is shown as 0 instead.
                ProgressPercent = item.Total == 0 ? 0 : item.Processed * 100.0 / item.Total;
                ProgressText = $"正在扫描：{item.CurrentItem}（{item.Processed}/{item.Total} 个分类）";
            });

            var results = await _cleanupService.ScanAllAsync(progress);
            RebuildCategories(results);

            HasScanned = true;
            stopwatch.Stop();
            var total = Categories.Sum(category => category.TotalBytes);
            StatusText = total <= 0
                ? "扫描完成，没有发现可清理的内容"
                : $"扫描完成，共发现 {SizeFormatter.Format(total)} 可清理内容（耗时 {stopwatch.Elapsed.TotalSeconds:0.0} 秒）";
        }
        catch (OperationCanceledException)
        {
            // No token is passed to ScanAllAsync, so this catch only sees a cancellation raised
            // inside the service.
            StatusText = "扫描已取消";
        }
        catch (Exception exception)
        {
            _logger.Error("扫描垃圾文件失败", exception);
            StatusText = "扫描失败：" + exception.Message;
        }
        finally
        {
            // Runs on every path, and through OnIsScanningChanged it re-raises the Can* properties
            // so the commands re-enable.
            IsScanning = false;
        }
    }

    [RelayCommand]
    private async Task CleanAsync()
    {
        // CanClean already rules out every busy state and an empty selection.
        if (!CanClean)
        {
            return;
        }

        var selections = Categories
            .Where(category => category.IsSelected)
            .Select(category => category.Result)
            .ToList();
        if (selections.Count == 0)
        {
            return;
        }

        // The IsPermanentDelete toggle picks the mode. Permanent mode also switches the dialog's
        // title, wording and button text, and sets the danger flag.
        var mode = IsPermanentDelete ? DeleteMode.Permanent : DeleteMode.RecycleBin;
        var sizeText = SizeFormatter.Format(selections.Sum(selection => selection.TotalBytes));
        var message = mode == DeleteMode.Permanent
            ? $"将永久删除 {SelectedFileCount} 个文件，释放约 {sizeText}。\n永久删除后无法通过回收站找回，确认继续？"
            : $"将把 {SelectedFileCount} 个文件移入回收站，预计释放 {sizeText}。\n清理后可在系统回收站中还原，确认继续？";

        var confirmed = _dialogService.Confirm(
            mode == DeleteMode.Permanent ? "确认永久删除" : "确认清理",
            message,
            mode == DeleteMode.Permanent ? "永久删除" : "开始清理",
            danger: mode == DeleteMode.Permanent);
        if (!confirmed)
        {
            return;
        }

        _logger.Info($"开始清理：{SelectedFileCount} 个文件，模式={mode}");
        // Created before IsCleaning becomes true. CanCancel follows IsCleaning, so whenever Cancel
        // is enabled there is a source for it to cancel.
        _cleanCancellation = new CancellationTokenSource();
        // Set only after the result is shown and the history is saved. A cancelled or failed run
        // therefore skips the follow-up rescan.
        var completed = false;

        try
        {
            IsCleaning = true;
            HasResult = false;
            StatusText = "正在清理…";
            ProgressPercent = 0;
            ProgressText = "正在准备清理…";

            var progress = new Progress<CleanupProgress>(item =>
            {
                ProgressPercent = item.Total == 0 ? 0 : item.Processed * 100.0 / item.Total;
                ProgressText = $"正在清理：{item.Processed:N0} / {item.Total:N0} 个文件";
            });

            var result = await _cleanupService.CleanAsync(
                selections,
                mode,
                progress,
                _cleanCancellation.Token);

            // HasResult is set last so the result panel appears only once it is filled. If
            // SaveHistory throws, the generic catch runs and HasResult stays false from the reset
            // above.
            ShowResult(result);
            SaveHistory(result, selections);
            HasResult = true;
            completed = true;
        }
        catch (OperationCanceledException)
        {
            StatusText = "清理已取消";
        }
        catch (Exception exception)
        {
            _logger.Error("清理垃圾文件失败", exception);
            StatusText = "清理失败：" + exception.Message;
        }
        finally
        {
            IsCleaning = false;
            // Disposed and cleared here, so a later CancelClean finds null instead of a disposed
            // source.
            _cleanCancellation.Dispose();
            _cleanCancellation = null;
        }

        // Refreshed after every attempt, including failed or cancelled ones, because a partial run
        // in recycle-bin mode may already have moved files into the bin.
        await RefreshRecycleBinAsync();
        if (completed)
        {
            // Rescans so the list reflects what is left on disk after the clean.
            await ScanAsync();
        }
    }

    [RelayCommand]
    private void CancelClean() => _cleanCancellation?.Cancel();

    [RelayCommand]
    private void OpenRecycleBin()
    {
        try
        {
            // Asks Explorer to open the shell's recycle-bin folder via shell execute. A failure
            // only updates the status text.
            Process.Start(new ProcessStartInfo("explorer.exe", "shell:RecycleBinFolder")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception exception)
        {
            _logger.Warn("打开回收站失败：" + exception.Message);
            StatusText = "无法打开回收站";
        }
    }

    [RelayCommand]
    private async Task EmptyRecycleBinAsync()
    {
        // CanEmptyRecycleBin requires known bin content and no running operation, so emptying is
        // refused until a refresh has reported items.
        if (IsEmptyingRecycleBin || !CanEmptyRecycleBin)
        {
            return;
        }

        // The message reuses RecycleBinText from the last refresh, so the size and count it shows
        // may be stale.
        var confirmed = _dialogService.Confirm(
            "清空回收站",
            $"回收站中有 {RecycleBinText}。清空后这些文件无法恢复，确认继续？",
            "清空回收站",
            danger: true);
        if (!confirmed)
        {
            return;
        }

        _logger.Info("开始清空回收站");
        IsEmptyingRecycleBin = true;
        StatusText = "正在清空回收站…";

        try
        {
            // Empty runs on the thread pool. Its out parameter cannot cross the await, so the
            // lambda packs the success flag and message into a tuple.
            var (ok, error) = await Task.Run(() => (ok: _recycleBinService.Empty(out var message), message));
            if (ok)
            {
                StatusText = "回收站已清空";
                _logger.Info("回收站已清空");
            }
            else
            {
                StatusText = "清空回收站失败：" + error;
                _logger.Warn("清空回收站失败：" + error);
            }
        }
        catch (Exception exception)
        {
            _logger.Error("清空回收站失败", exception);
            StatusText = "清空回收站失败：" + exception.Message;
        }
        finally
        {
            IsEmptyingRecycleBin = false;
        }

        // Refreshes whether or not the empty succeeded, so the displayed count matches the bin.
        await RefreshRecycleBinAsync();
    }

    private void RebuildCategories(IReadOnlyList<CleanupScanResult> results)
    {
        // Unsubscribes from the old category view models before dropping them, so discarded items
        // stop triggering RecalculateSelection.
        foreach (var category in Categories)
        {
            category.PropertyChanged -= OnCategoryPropertyChanged;
        }

        Categories.Clear();
        // Orders the categories by size, largest first.
        foreach (var result in results.OrderByDescending(item => item.TotalBytes))
        {
            var vm = new CleanupCategoryViewModel(result);
            vm.PropertyChanged += OnCategoryPropertyChanged;
            Categories.Add(vm);
        }

        // Recalculated immediately because new category view models may start out selected.
        RecalculateSelection();
        OnPropertyChanged(nameof(ShowEmptyState));
    }

    private void OnCategoryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only selection changes affect the totals; other category property changes are ignored.
        if (e.PropertyName == nameof(CleanupCategoryViewModel.IsSelected))
        {
            RecalculateSelection();
        }
    }

    private void RecalculateSelection()
    {
        var selected = Categories.Where(category => category.IsSelected).ToList();
        var totalBytes = selected.Sum(category => category.TotalBytes);
        // The file count comes from each result's file list, independent of its byte total.
        var fileCount = selected.Sum(category => category.Result.Files.Count);
        SelectedSizeText = SizeFormatter.Format(totalBytes);
        SelectedFileCount = fileCount;
        // For example, two selected categories with 10 and 5 files produce a summary of 2 items
        // and 15 files.
        SelectionSummary = selected.Count == 0 ? "未选择任何清理项" : $"已选 {selected.Count} 项 · {fileCount} 个文件";
    }

    private void ShowResult(CleanupResult result)
    {
        // A cancelled clean still returns a result, so the title reports the bytes freed up to the
        // interruption.
        ResultTitle = result.Canceled
            ? "清理已中断，已释放 " + SizeFormatter.Format(result.FreedBytes)
            : "清理完成，释放 " + SizeFormatter.Format(result.FreedBytes);

        var details = new List<string> { $"删除 {result.DeletedCount} 个文件" };
        if (result.FailureCount > 0)
        {
            details.Add($"跳过 {result.FailureCount} 项");
        }

        details.Add($"耗时 {result.Duration.TotalSeconds:0.0} 秒");
        details.Add(result.Mode == DeleteMode.RecycleBin ? "文件已移入回收站，可在回收站还原" : "文件已永久删除");
        ResultDetail = string.Join(" · ", details);

        Failures.Clear();
        // Lists at most the first 15 failures, while HasFailures is based on the full list.
        foreach (var failure in result.Failures.Take(15))
        {
            Failures.Add(failure);
        }

        HasFailures = result.Failures.Count > 0;
    }

    private void SaveHistory(CleanupResult result, IReadOnlyList<CleanupScanResult> selections)
    {
        // Records every selected category name, whether or not all of its files were deleted. The
        // timestamp uses local time.
        _historyStore.Append(new CleanupHistoryRecord
        {
            Timestamp = DateTime.Now,
            Mode = result.Mode,
            FreedBytes = result.FreedBytes,
            DeletedCount = result.DeletedCount,
            FailureCount = result.FailureCount,
            CategoryNames = selections.Select(selection => selection.Category.Name).ToList(),
        });
    }

    private async Task RefreshRecycleBinAsync()
    {
        try
        {
            var (itemCount, sizeBytes) = await Task.Run(() => _recycleBinService.Query());
            // An item count of zero shows the empty text and disables emptying.
            RecycleBinText = itemCount > 0
                ? $"{SizeFormatter.Format(sizeBytes)} · {itemCount} 项"
                : "空的";
            HasRecycleBinContent = itemCount > 0;
        }
        catch (Exception exception)
        {
            // On failure the previous text and flag are kept, which can be the initial "reading"
            // text if the first query fails.
            _logger.Warn("查询回收站状态失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Re-raises every property derived from the three busy flags in one place.
    /// </summary>
    private void NotifyBusyStateChanged()
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(IsAnyOperation));
        OnPropertyChanged(nameof(IsProgressVisible));
        OnPropertyChanged(nameof(CanScan));
        OnPropertyChanged(nameof(CanClean));
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(CanOpenRecycleBin));
        OnPropertyChanged(nameof(CanEmptyRecycleBin));
    }

    /// <summary>
    /// IsScanning, IsCleaning and IsEmptyingRecycleBin all feed the busy-derived properties. The
    /// other hooks below re-raise only the single property that depends on their value.
    /// </summary>
    partial void OnIsScanningChanged(bool value) => NotifyBusyStateChanged();

    partial void OnIsCleaningChanged(bool value) => NotifyBusyStateChanged();

    partial void OnHasScannedChanged(bool value) => OnPropertyChanged(nameof(ShowEmptyState));

    partial void OnSelectedFileCountChanged(int value) => OnPropertyChanged(nameof(CanClean));

    partial void OnHasRecycleBinContentChanged(bool value) => OnPropertyChanged(nameof(CanEmptyRecycleBin));

    partial void OnIsEmptyingRecycleBinChanged(bool value) => NotifyBusyStateChanged();
}
