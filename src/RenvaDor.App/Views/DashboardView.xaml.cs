using System.Windows.Controls;

namespace RenvaDor.App.Views;

/// <summary>系统概览页：健康评分、CPU / 内存 / 磁盘与系统信息，每秒刷新。</summary>
public partial class DashboardView : UserControl
{
    /// <summary>
    /// Loads the XAML only; this page has no code-behind logic.
    /// </summary>
    public DashboardView()
    {
        InitializeComponent();
    }
}
