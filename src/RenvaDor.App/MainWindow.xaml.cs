using System.Windows;

namespace RenvaDor.App;

/// <summary>主窗口：侧边栏切换五个页面，数据来自 MainViewModel。</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Page content comes from the DataContext that App sets before Show.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
    }
}
