/*
 * Holds one disk row's display state as observable properties for binding. Update copies a
 * DiskInfo into them and turns the raw numbers into ready-to-show text, so the view never formats
 * anything itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RenvaDor.Core.Formatting;
using RenvaDor.Core.Models;

namespace RenvaDor.App.ViewModels;

/// <summary>磁盘列表项 ViewModel。</summary>
public sealed partial class DiskItemViewModel : ObservableObject
{
    /// <summary>显示名（如 "C:（系统盘）"）。</summary>
    [ObservableProperty]
    private string _name = string.Empty;

    /// <summary>已用百分比（0-100），绑定进度条。</summary>
    [ObservableProperty]
    private double _usage;

    /// <summary>已用百分比文本。</summary>
    [ObservableProperty]
    private string _usageText = string.Empty;

    /// <summary>剩余容量文本。</summary>
    [ObservableProperty]
    private string _freeText = string.Empty;

    /// <summary>总容量文本。</summary>
    [ObservableProperty]
    private string _totalText = string.Empty;

    /// <summary>是否系统盘（用于样式高亮）。</summary>
    [ObservableProperty]
    private bool _isSystemDrive;

    /// <summary>用最新的磁盘数据刷新本项。</summary>
    /// <param name="disk">磁盘信息。</param>
    public void Update(DiskInfo disk)
    {
        Name = disk.DisplayName;
        // Usage keeps the raw percentage for the progress bar, while UsageText below carries the
        // rounded string.
        Usage = disk.UsedPercent;
        // The 0.0 format keeps one decimal place, so 73.456 becomes "73.5%".
        UsageText = $"{disk.UsedPercent:0.0}%";
        // Byte counts go through SizeFormatter and get a leading label, for free and total space
        // alike.
        FreeText = "剩余 " + SizeFormatter.Format(disk.FreeBytes);
        TotalText = "共 " + SizeFormatter.Format(disk.TotalBytes);
        IsSystemDrive = disk.IsSystemDrive;
    }
}
