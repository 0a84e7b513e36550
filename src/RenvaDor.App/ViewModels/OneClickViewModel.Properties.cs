using CommunityToolkit.Mvvm.ComponentModel;

namespace RenvaDor.App.ViewModels;

public sealed partial class OneClickViewModel : ObservableObject
{
    /// <summary>
    /// Change notifications for CanRun and CanCancel come from the attributes on IsRunning in the
    /// other part of this class.
    /// </summary>
    public bool CanRun => !IsRunning;

    public bool CanCancel => IsRunning;

    [ObservableProperty]
    private string _statusText = "一键完成安全清理、性能优化与启动项体检";

    [ObservableProperty]
    private string _progressText = string.Empty;

    [ObservableProperty]
    private string _resultTitle = string.Empty;

    [ObservableProperty]
    private string _resultDetail = string.Empty;

    [ObservableProperty]
    private string _freedBytesText = "0 B";

    [ObservableProperty]
    private string _deletedCountText = "0";

    [ObservableProperty]
    private string _memoryFreedText = "0 B";

    [ObservableProperty]
    private string _startupSummaryText = string.Empty;
}
