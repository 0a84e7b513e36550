using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenvaDor.App.ViewModels;

namespace RenvaDor.App.Views;

/// <summary>软件卸载页：筛选、逐款调起官方卸载程序；双击一行查看该条目的完整字段。</summary>
public partial class UninstallView : UserControl
{
    public UninstallView()
    {
        InitializeComponent();
    }

    private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only list items bound to an UninstallItemRow respond; any other sender is ignored.
        if ((sender as ListBoxItem)?.DataContext is not UninstallItemRow row)
        {
            return;
        }

        var app = row.Item;
        // Null fields show "无" or "未知". The install location comes from the row, so it gets the
        // same placeholder as the list.
        var details = string.Join(Environment.NewLine,
            "登记名称：" + app.Name,
            "识别名称：" + (app.IdentifiedName ?? "无"),
            "版本：" + (app.DisplayVersion ?? "未知"),
            "发布者：" + (app.Publisher ?? "未知"),
            "占用空间：" + app.SizeText,
            "安装位置：" + row.InstallLocation,
            "注册表位置：" + app.RegistryLocation,
            "图标：" + (app.IconPath ?? "无"),
            "静默卸载命令：" + (app.QuietUninstallString ?? "无"));
        // Owner is the containing window, so the box stays on top of it.
        MessageBox.Show(Window.GetWindow(this), details, row.DisplayTitle);
    }
}
