using System.Windows.Controls;

namespace RenvaDor.App.Views;

/// <summary>垃圾清理页：扫描、勾选类别、清理（回收站或永久删除）、结果与回收站。</summary>
public partial class CleanupView : UserControl
{
    /// <summary>
    /// Loads the XAML only; this page has no code-behind logic.
    /// </summary>
    public CleanupView()
    {
        InitializeComponent();
    }
}
