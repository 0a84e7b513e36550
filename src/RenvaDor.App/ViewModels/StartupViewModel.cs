/*
 * Lists startup entries and lets the user disable or re-enable them after confirming each change.
 * Every service call runs on the thread pool, and the collection and text are updated after the
 * await. IsLoading acts as a busy flag: it blocks disable and enable while another operation runs,
 * and its change handler raises CanRefresh. After each disable or enable, the list is read again
 * so the rows show the service's current state.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaDor.App.Abstractions;
using RenvaDor.Core.Abstractions;

namespace RenvaDor.App.ViewModels;

/// <summary>
/// 启动项管理的窗口级 ViewModel：读取启动项，支持禁用与重新启用；
/// 禁用前会保留备份，随时可以重新启用。
/// </summary>
public sealed partial class StartupViewModel : ObservableObject
{
    private readonly IStartupService _startupService;
    private readonly IDialogService _dialogService;
    private readonly IAppLogger _logger;

    [ObservableProperty]
    private bool _isLoading;

    public ObservableCollection<StartupItemRow> Items { get; } = new();

    [ObservableProperty]
    private string _statusText = "正在读取启动项…";

    [ObservableProperty]
    private string _summaryText = "正在加载…";

    public StartupViewModel(
        IStartupService startupService,
        IDialogService dialogService,
        IAppLogger logger)
    {
        _startupService = startupService;
        _dialogService = dialogService;
        _logger = logger;

        // The load starts without being awaited. LoadAsync catches its own exceptions, so a failed
        // scan only changes StatusText.
        _ = LoadAsync();
    }

    /// <summary>
    /// Computed, not stored. Change notification comes from OnIsLoadingChanged below.
    /// </summary>
    public bool CanRefresh => !IsLoading;

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsLoading = true;
        StatusText = "正在读取启动项…";

        try
        {
            // Refresh runs off the calling thread. The await resumes on the captured context, so
            // Items is cleared and refilled there.
            var items = await Task.Run(() => _startupService.Refresh());
            Items.Clear();
            foreach (var entry in items)
            {
                Items.Add(new StartupItemRow(entry));
            }

            // Counts are taken from the service's entries, not the rows. For example, 5 entries
            // with 2 disabled gives "3 项生效中的启动项，另有 2 项已被关闭".
            var inactiveCount = items.Count(item => item.IsDisabled);
            var activeCount = items.Count - inactiveCount;
            SummaryText = $"{activeCount} 项生效中的启动项，另有 {inactiveCount} 项已被关闭";
            StatusText = Items.Count == 0
                ? "暂未发现启动项，这台电脑开机很干净（也可能当前权限未能读取到全部项目）"
                : "默认只列出正在生效的启动项；已关闭的项随时可以重新开启";
            _logger.Info($"启动项扫描完成：生效中 {activeCount} 项，已关闭 {inactiveCount} 项");
        }
        catch (Exception ex)
        {
            _logger.Error("启动项扫描失败。", ex);
            StatusText = "读取启动项失败：" + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DisableAsync(StartupItemRow? row)
    {
        // Returns early for a missing row, a row whose CanDisable is false, or any load or change
        // still running, before any dialog is shown.
        if (row is null || !row.CanDisable || IsLoading)
        {
            return;
        }

        var confirmed = _dialogService.Confirm(
            "禁用启动项",
            $"禁用后「{row.Name}」将不再开机自动运行。\n禁用前会保留完整备份，随时可以重新启用，确认禁用？",
            confirmText: "禁用");
        if (!confirmed)
        {
            return;
        }

        _logger.Info($"开始禁用启动项：{row.Name}（来源：{row.SourceText}）");

        try
        {
            IsLoading = true;
            StatusText = $"正在禁用「{row.Name}」…";
            // The out argument is read inside the lambda and returned as a tuple, because an out
            // variable cannot be carried across the await.
            var (success, error) = await Task.Run(() =>
            {
                var ok = _startupService.Disable(row.Item.Id, out var disableError);
                return (ok, disableError);
            });

            if (success)
            {
                StatusText = $"已禁用「{row.Name}」，可随时重新启用";
            }
            else
            {
                StatusText = "禁用失败：" + error;
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"禁用启动项失败：{row.Name}", ex);
            StatusText = "禁用失败：" + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }

        // Runs whether the change succeeded, failed or threw, so the list always reflects what the
        // service now reports.
        await ReloadAsync();
    }

    [RelayCommand]
    private async Task EnableAsync(StartupItemRow? row)
    {
        if (row is null || !row.CanEnable || IsLoading)
        {
            return;
        }

        var confirmed = _dialogService.Confirm(
            "启用启动项",
            $"将恢复「{row.Name}」的开机自动运行，确认启用？",
            confirmText: "启用");
        if (!confirmed)
        {
            return;
        }

        _logger.Info($"开始启用启动项：{row.Name}（来源：{row.SourceText}）");

        try
        {
            IsLoading = true;
            StatusText = $"正在启用「{row.Name}」…";
            var (success, error) = await Task.Run(() =>
            {
                var ok = _startupService.Enable(row.Item.Id, out var enableError);
                return (ok, enableError);
            });

            // Matches the status handling in DisableAsync, but written as a single conditional.
            StatusText = success ? $"已启用「{row.Name}」" : "启用失败：" + error;
        }
        catch (Exception ex)
        {
            _logger.Error($"启用启动项失败：{row.Name}", ex);
            StatusText = "启用失败：" + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }

        await ReloadAsync();
    }

    /// <summary>
    /// Hook called by the generated IsLoading setter to raise CanRefresh along with IsLoading.
    /// </summary>
    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(CanRefresh));

    /// <summary>
    /// Rebuilds Items and SummaryText like LoadAsync but leaves StatusText alone, so the disable or
    /// enable outcome stays visible. It has no catch, so an exception from Refresh reaches the
    /// awaiting command.
    /// </summary>
    private async Task ReloadAsync()
    {
        try
        {
            IsLoading = true;
            var items = await Task.Run(() => _startupService.Refresh());
            Items.Clear();
            foreach (var entry in items)
            {
                Items.Add(new StartupItemRow(entry));
            }

            var inactiveCount = items.Count(item => item.IsDisabled);
            var activeCount = items.Count - inactiveCount;
            SummaryText = $"{activeCount} 项生效中的启动项，另有 {inactiveCount} 项已被关闭";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
