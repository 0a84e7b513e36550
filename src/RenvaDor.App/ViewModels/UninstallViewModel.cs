/*
 * Backs the uninstall page: scans installed apps off the UI thread, wraps each in a row, and shows
 * a keyword-filtered subset while icons arrive later from a background loop. The constructor
 * starts LoadAsync, which fills _allRows, calls ApplyFilter to rebuild VisibleItems and sets
 * summary text, then hands a snapshot of the rows to StartIconLoad. UninstallAsync asks for
 * confirmation and then launches the app's own uninstaller on a worker thread. IsLoading is shared
 * by both commands, blocking launches and driving CanRefresh, while _iconGeneration lets a newer
 * scan stop older icon loops.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaDor.App.Abstractions;
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.Uninstall;
using RenvaDor.App.Services;

namespace RenvaDor.App.ViewModels;

/// <summary>
/// 软件卸载页的窗口级 ViewModel：只读取系统已登记的卸载项，右侧操作只拉起软件自带的
/// 官方卸载程序；本工具不会直接删除任何文件。
/// </summary>
public sealed partial class UninstallViewModel : ObservableObject
{
    private readonly IUninstallService _uninstallService;
    private readonly IDialogService _dialogService;
    private readonly IAppLogger _logger;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Each StartIconLoad increments this; a background loop whose captured value no longer matches
    /// stops without assigning icons.
    /// </summary>
    private int _iconGeneration;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>完整扫描结果，筛选只作用在它身上，不会反向影响原始数据。</summary>
    private List<UninstallItemRow> _allRows = new();

    public ObservableCollection<UninstallItemRow> VisibleItems { get; } = new();

    [ObservableProperty]
    private string _statusText = "正在读取已安装软件…";

    [ObservableProperty]
    private string _summaryText = "正在加载…";

    [ObservableProperty]
    private string _filterText = string.Empty;

    public UninstallViewModel(
        IUninstallService uninstallService,
        IDialogService dialogService,
        IAppLogger logger)
    {
        _uninstallService = uninstallService;
        _dialogService = dialogService;
        _logger = logger;
        // Captured once here so the icon loop can marshal SetIcon back; without an Application it
        // falls back to the constructing thread's dispatcher.
        _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        // The task is discarded; LoadAsync catches its own failures and reports them through
        // StatusText.
        _ = LoadAsync();
    }

    /// <summary>
    /// Recomputed only because OnIsLoadingChanged raises PropertyChanged for it whenever IsLoading
    /// changes.
    /// </summary>
    public bool CanRefresh => !IsLoading;

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsLoading = true;
        StatusText = "正在读取已安装软件…";

        try
        {
            var apps = await Task.Run(() => _uninstallService.EnumerateApps());
            _allRows = apps.Select(app => new UninstallItemRow(app)).ToList();
            ApplyFilter();

            // Missing sizes count as zero, e.g. 2048, null and 1024 KB sum to 3072 KB, shown as 3
            // MB because 3072 / 1024.0 = 3.0 formats under "0.#" as "3".
            var totalSizeKb = apps.Sum(app => app.EstimatedSizeKb.GetValueOrDefault());
            SummaryText = $"共 {_allRows.Count} 款软件，登记占用合计约 {totalSizeKb / 1024.0:0.#} MB";
            // This overwrites the status ApplyFilter just set, so a fresh scan always ends with
            // the guidance message.
            StatusText = _allRows.Count == 0
                ? "暂未识别到已登记的软件（也可能当前权限未能读取到全部项目）"
                : "双击任何一行可以查看完整字段；每款软件右侧都可以拉起它自带的官方卸载入口";

            // ToList hands the loop its own copy, so replacing _allRows on a later scan does not
            // change the sequence being iterated.
            StartIconLoad(_allRows.ToList());
        }
        catch (Exception ex)
        {
            _logger.Error("读取已安装软件失败。", ex);
            StatusText = "读取已安装软件失败：" + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task UninstallAsync(UninstallItemRow? row)
    {
        // Refused while a scan or another launch is in progress, since both set IsLoading.
        if (row is null || IsLoading)
        {
            return;
        }

        var confirmed = _dialogService.Confirm(
            "卸载软件",
            $"将调起「{row.DisplayTitle}」自带的官方卸载程序。\n" +
            "卸载过程与确认操作均由该软件的卸载向导完成，本工具不会直接删除任何文件。\n\n确认继续？",
            confirmText: "调起卸载程序",
            danger: true);
        if (!confirmed)
        {
            return;
        }

        _logger.Info($"调起软件卸载程序：{row.DisplayTitle}（{row.Item.Id}）");

        try
        {
            IsLoading = true;
            StatusText = $"正在调起「{row.DisplayTitle}」的卸载程序…";
            var outcome = await Task.Run(() =>
               _uninstallService.LaunchUninstaller(row.Item.Id));

            // The service reports launch failure through outcome.Error; exceptions are handled
            // separately below.
            StatusText = outcome.Success
                ? $"已调起「{row.DisplayTitle}」的卸载程序，卸载完成后可点击重新扫描更新列表"
                : "调起卸载程序失败：" + outcome.Error;
        }
        catch (Exception ex)
        {
            _logger.Error("调起卸载程序失败：" + row.DisplayTitle, ex);
            StatusText = "调起卸载程序失败：" + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Every change to FilterText, including each keystroke, rebuilds the visible list from
    /// _allRows.
    /// </summary>
    partial void OnFilterTextChanged(string value) => ApplyFilter();

    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(CanRefresh));

    /// <summary>把筛选关键词应用到完整扫描结果上，随时可以反悔恢复。</summary>
    private void ApplyFilter()
    {
        var keyword = FilterText?.Trim() ?? string.Empty;
        var filtered = _allRows.AsEnumerable();
        if (keyword.Length > 0)
        {
            // A row matches on title, name or publisher, ignoring case; a null publisher counts as
            // no match, so keyword "micro" matches publisher "Microsoft Corporation".
            filtered = filtered.Where(row =>
                row.DisplayTitle.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                row.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                (row.Item.Publisher?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // Clearing and re-adding keeps VisibleItems the same instance the view is bound to, in
        // _allRows order.
        VisibleItems.Clear();
        foreach (var row in filtered)
        {
            VisibleItems.Add(row);
        }

        // With no rows, the status set by LoadAsync, such as the nothing-found message, is left in
        // place.
        if (_allRows.Count == 0)
        {
            return;
        }

        StatusText = keyword.Length == 0
            ? $"读取完成，共 {_allRows.Count} 款软件"
            : $"匹配到 {VisibleItems.Count} 款软件";
    }

    /// <summary>后台逐个解析图标（I/O 在后台线程，赋值切回 UI 线程），代次保证旧结果不覆盖新扫描。</summary>
    private void StartIconLoad(IReadOnlyList<UninstallItemRow> rows)
    {
        var generation = Interlocked.Increment(ref _iconGeneration);
        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var row in rows)
                {
                    // Checked before each lookup so a loop superseded by a rescan stops early.
                    if (Volatile.Read(ref _iconGeneration) != generation)
                    {
                        return;
                    }
                    var path = row.Item.IconPath;
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        continue;
                    }
                    var icon = await Task.Run(() => AppIconService.LoadIcon(path));
                    // Checked again after the lookup because a rescan may have started while it
                    // ran, and its stale icon must not be assigned.
                    if (Volatile.Read(ref _iconGeneration) != generation)
                    {
                        return;
                    }
                    if (icon is not null)
                    {
                        // Invoke waits until the UI thread has set the icon, because SetProperty
                        // raises PropertyChanged for bound controls.
                        _dispatcher.Invoke(() => row.SetIcon(icon));
                    }
                }
            }
            catch
            {
                // 图标加载是纯增益能力，任何异常都不影响列表本身
            }
        });
    }
}

/// <summary>单款软件的列表行：展示字段均取自扫描结果。</summary>
public sealed class UninstallItemRow : ObservableObject
{
    /// <summary>
    /// Stays null until a background lookup succeeds, which the view shows as a placeholder.
    /// </summary>
    private BitmapSource? _iconBitmap;

    public UninstallItemRow(InstalledApp item)
    {
        Item = item;
    }

    public InstalledApp Item { get; }

    public string Name => Item.Name;

    /// <summary>扫描条目自带的标题，拿到就显示，不由客户端猜</summary>
    public string DisplayTitle => Item.DisplayTitle;

    /// <summary>卸载条目自带的标题，有就显示，没有就如实说没有</summary>
    public bool HasIdentifiedName => Item.HasIdentifiedName;

    /// <summary>真实图标：后台异步解析并赋值，解析不到时为空让界面显示占位。</summary>
    public BitmapSource? IconBitmap
    {
        get => _iconBitmap;
        private set => SetProperty(ref _iconBitmap, value);
    }

    /// <summary>后台图标加载回切 UI 线程后赋值</summary>
    internal void SetIcon(BitmapSource icon) => IconBitmap = icon;

    /// <summary>版本/大小已经在扫描时处理好，直接展示这里的纯文本摘要</summary>
    public string VersionText => Item.VersionText;

    public string SizeText => Item.SizeText;

    public string DetailText => Item.DetailText;

    /// <summary>
    /// Blank or whitespace-only locations are replaced with fixed "unknown location" text instead
    /// of an empty cell.
    /// </summary>
    public string InstallLocation => string.IsNullOrWhiteSpace(Item.InstallLocation)
        ? "安装位置未知"
        : Item.InstallLocation;
}
