/*
 * Polls a system-information service once a second while started and turns each snapshot into
 * percentages and display strings for the dashboard view. It also keeps a per-disk collection in
 * step with the snapshot. Both the timer ticks and the first immediate call go through
 * RefreshAsync. A one-slot semaphore makes an overlapping refresh return at once, so a slow
 * capture skips ticks instead of queueing them. Capture runs on the thread pool, while Apply and
 * SyncDisks run after the await on the calling thread.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Formatting;
using RenvaDor.Core.Models;

namespace RenvaDor.App.ViewModels;

/// <summary>
/// 系统概览页的视图模型，定时刷新一次系统硬件与健康度数据。
/// </summary>
public sealed partial class DashboardViewModel : ObservableObject
{
    private readonly ISystemInfoService _systemInfoService;
    private readonly IHealthScoreCalculator _healthScoreCalculator;
    private readonly IAppLogger _logger;

    private System.Windows.Threading.DispatcherTimer? _timer;
    /// <summary>
    /// One slot, and RefreshAsync waits on it with a zero timeout, so at most one refresh runs at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public DashboardViewModel(ISystemInfoService systemInfoService,
        IHealthScoreCalculator healthScoreCalculator,
        IAppLogger logger)
    {
        _systemInfoService = systemInfoService;
        _healthScoreCalculator = healthScoreCalculator;
        _logger = logger;
        // The field is non-nullable, so it holds an empty score until the first snapshot is
        // evaluated.
        _health = new HealthScore();
    }

    [ObservableProperty]
    private HealthScore _health;

    [ObservableProperty]
    private double _cpuUsage;

    [ObservableProperty]
    private string _cpuUsageText = "--";

    [ObservableProperty]
    private string _cpuTemperatureText = "--";

    [ObservableProperty]
    private string _cpuName = "正在读取…";

    [ObservableProperty]
    private string _cpuCoresText = "--";

    [ObservableProperty]
    private double _memoryUsage;

    [ObservableProperty]
    private string _memoryUsageText = "--";

    [ObservableProperty]
    private string _memoryDetailText = "--";

    [ObservableProperty]
    private double _diskUsage;

    [ObservableProperty]
    private string _diskFreeText = "--";

    [ObservableProperty]
    private string _diskDetailText = "--";

    [ObservableProperty]
    private int _processCount;

    [ObservableProperty]
    private string _osText = "--";

    [ObservableProperty]
    private string _gpuText = "--";

    [ObservableProperty]
    private string _machineText = "--";

    [ObservableProperty]
    private string _uptimeText = "--";

    [ObservableProperty]
    private string _lastUpdatedText = "尚未刷新";

    [ObservableProperty]
    private string _statusText = "正在准备数据…";

    [ObservableProperty]
    private bool _isBusy;

    public ObservableCollection<DiskItemViewModel> Disks { get; } = new();

    /// <summary>
    /// 启动 1 秒刷新计时器并立即刷新一次。
    /// </summary>
    public void Start()
    {
        // A second Start is a no-op, which keeps ticks from being doubled.
        if (_timer is not null)
        {
            return;
        }

        // Background priority queues ticks behind higher-priority dispatcher work.
        _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _timer.Tick += OnTimerTick;
        _timer.Start();

        // The task is discarded because RefreshAsync catches and reports its own exceptions.
        _ = RefreshAsync();
    }

    public void Stop()
    {
        if (_timer is null)
        {
            return;
        }

        _timer.Tick -= OnTimerTick;
        _timer.Stop();
        // Clearing the field lets a later Start build a fresh timer. A refresh already in flight
        // still finishes.
        _timer = null;
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // If another refresh holds the gate, this call is dropped rather than awaited.
        // ConfigureAwait(true) resumes on the captured context, so the property setters below run
        // there.
        if (!await _refreshGate.WaitAsync(0).ConfigureAwait(true))
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusText = "正在采集系统数据…";

            var snapshot = await Task.Run(() => _systemInfoService.Capture()).ConfigureAwait(true);
            Apply(snapshot);

            StatusText = "数据已更新";
        }
        catch (Exception ex)
        {
            _logger.Error("采集系统信息失败", ex);
            // The timer keeps running after a failure, so the next tick retries.
            StatusText = "采集失败：" + ex.Message;
        }
        finally
        {
            IsBusy = false;
            // Releasing in finally keeps one failed capture from blocking every later refresh.
            _refreshGate.Release();
        }
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        _ = RefreshAsync();
    }

    private void Apply(SystemSnapshot snapshot)
    {
        Health = _healthScoreCalculator.Evaluate(snapshot);

        CpuUsage = snapshot.Cpu.UsagePercent;
        CpuUsageText = $"{snapshot.Cpu.UsagePercent:0.0}%";
        CpuTemperatureText = snapshot.Cpu.TemperatureCelsius is { } temp
            ? $"温度 {temp:0}℃"
            : "温度 不支持";
        CpuName = snapshot.Cpu.Name;
        // A physical-core count of zero shows only threads. For 8 cores, 16 threads and 3600 MHz,
        // the text becomes "8 核 16 线程 · 3.6 GHz".
        CpuCoresText = snapshot.Cpu.PhysicalCores > 0
            ? $"{snapshot.Cpu.PhysicalCores} 核 {snapshot.Cpu.LogicalProcessors} 线程"
            : $"{snapshot.Cpu.LogicalProcessors} 线程";
        if (snapshot.Cpu.MaxClockMhz > 0)
        {
            CpuCoresText += $" · {snapshot.Cpu.MaxClockMhz / 1000.0:0.0} GHz";
        }

        MemoryUsage = snapshot.Memory.UsagePercent;
        MemoryUsageText = $"{snapshot.Memory.UsagePercent:0.0}%";
        MemoryDetailText = SizeFormatter.Format(snapshot.Memory.UsedBytes)
            + " / "
            + SizeFormatter.Format(snapshot.Memory.TotalBytes);

        // Volumes with zero capacity are skipped, and the one with the lowest free percent is
        // chosen. With C: 10% free and D: 40% free, C: is shown. OrderBy is stable, so ties keep
        // snapshot order.
        var fullestDisk = snapshot.Disks
            .Where(d => d.TotalBytes > 0)
            .OrderBy(d => d.FreePercent)
            .FirstOrDefault();
        if (fullestDisk is null)
        {
            DiskUsage = 0;
            DiskFreeText = "--";
            DiskDetailText = "未检测到固定磁盘";
        }
        else
        {
            DiskUsage = fullestDisk.UsedPercent;
            DiskFreeText = "剩余 " + SizeFormatter.Format(fullestDisk.FreeBytes);
            DiskDetailText = fullestDisk.Drive + " · 共 " + SizeFormatter.Format(fullestDisk.TotalBytes);
        }

        ProcessCount = snapshot.RunningProcesses;

        // Trim removes the leftover space when the name or version is empty.
        OsText = $"{snapshot.Os.Name} {snapshot.Os.Version}".Trim()
            + $"（{snapshot.Os.Architecture}）";
        GpuText = snapshot.GpuName;
        MachineText = $"{snapshot.Os.MachineName} · {snapshot.Os.UserName}";
        // Days is the whole-day count, Hours is 0–23 and Minutes is 0–59, with seconds dropped.
        // 50.5 hours shows as "2 天 2 小时 30 分".
        UptimeText = $"{snapshot.Os.Uptime.Days} 天 {snapshot.Os.Uptime.Hours} 小时 {snapshot.Os.Uptime.Minutes} 分";
        LastUpdatedText = $"最后更新 {snapshot.CapturedAt:HH:mm:ss}";

        SyncDisks(snapshot.Disks);
    }

    /// <summary>
    /// Existing items are updated in place only when the counts match and every position has the
    /// same name under ordinal comparison.
    /// </summary>
    private void SyncDisks(IReadOnlyList<DiskInfo> disks)
    {
        // 磁盘卷数量通常不变，复用集合项以避免卡片闪烁。
        if (Disks.Count == disks.Count)
        {
            var sameOrder = true;
            for (var i = 0; i < disks.Count; i++)
            {
                if (!string.Equals(Disks[i].Name, disks[i].DisplayName, StringComparison.Ordinal))
                {
                    sameOrder = false;
                    break;
                }
            }

            if (sameOrder)
            {
                for (var i = 0; i < disks.Count; i++)
                {
                    Disks[i].Update(disks[i]);
                }

                return;
            }
        }

        // Any change in count or order rebuilds every item from the new list.
        Disks.Clear();
        foreach (var disk in disks)
        {
            var item = new DiskItemViewModel();
            item.Update(disk);
            Disks.Add(item);
        }
    }
}
