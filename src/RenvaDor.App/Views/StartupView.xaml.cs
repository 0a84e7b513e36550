using System.Windows.Controls;

namespace RenvaDor.App.Views;

/// <summary>启动项管理页：列出启动项，逐项禁用或重新启用。</summary>
public partial class StartupView : UserControl
{
    /// <summary>
    /// Loads the XAML only; this page has no code-behind logic.
    /// </summary>
    public StartupView()
    {
        InitializeComponent();
    }
}
