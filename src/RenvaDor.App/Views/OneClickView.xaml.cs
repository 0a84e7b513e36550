using System.Windows.Controls;

namespace RenvaDor.App.Views;

/// <summary>一键优化页：运行、进度、结果与开机自启项建议。</summary>
public partial class OneClickView : UserControl
{
    /// <summary>
    /// Loads the XAML only; this page has no code-behind logic.
    /// </summary>
    public OneClickView()
    {
        InitializeComponent();
    }
}
