using System.Windows;
using System.Windows.Media;

namespace RenvaDor.App.Views;

/// <summary>统一风格的确认弹窗：确认返回 true，取消或关闭返回 false；危险操作的确认按钮标红。</summary>
public partial class ConfirmWindow : Window
{
    public ConfirmWindow(string title, string message, string confirmText, bool danger)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirmText;
        if (danger)
        {
            // FindResource throws if no DangerBrush resource is reachable from this window.
            ConfirmButton.Background = (Brush)FindResource("DangerBrush");
        }
    }

    /// <summary>
    /// Setting DialogResult closes the window. Closing any other way makes ShowDialog return false.
    /// </summary>
    private void OnConfirm(object sender, RoutedEventArgs e) => DialogResult = true;
}
