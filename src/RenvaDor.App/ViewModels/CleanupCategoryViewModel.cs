using CommunityToolkit.Mvvm.ComponentModel;
using RenvaDor.Core.Models.Cleanup;

namespace RenvaDor.App.ViewModels;

/// <summary>清理页的一行：一个类别的扫描结果与是否勾选。</summary>
public sealed partial class CleanupCategoryViewModel : ObservableObject
{
    /// <summary>与一键优化的挑选口径一致：默认勾选且确有文件的类别才预先勾上。</summary>
    [ObservableProperty]
    private bool _isSelected;

    public CleanupCategoryViewModel(CleanupScanResult result)
    {
        Result = result;
        // Sets the field directly so construction raises no PropertyChanged. The parent recomputes
        // its totals after subscribing.
        _isSelected = result.Category.SelectedByDefault && result.HasFiles;
    }

    public CleanupScanResult Result { get; }

    public string Name => Result.Category.Name;

    public string Description => Result.Category.Description;

    public CleanupRiskLevel Risk => Result.Category.Risk;

    /// <summary>
    /// Safe and Cautious get their own text. Every other value, including undefined ones, reads as
    /// high risk.
    /// </summary>
    public string RiskText => Risk switch
    {
        CleanupRiskLevel.Safe => "安全",
        CleanupRiskLevel.Cautious => "谨慎",
        _ => "高风险"
    };

    public long TotalBytes => Result.TotalBytes;

    public string FileCountText => $"{Result.Files.Count:N0} 个文件";
}
