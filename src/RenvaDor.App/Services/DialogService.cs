/*
 * Shows a modal ConfirmWindow owned by the main window when one exists, and reports true only when
 * the dialog result is true; cancelling or closing yields false.
 */
using System.Windows;
using RenvaDor.App.Abstractions;
using RenvaDor.App.Views;

namespace RenvaDor.App.Services;

/// <summary>确认弹窗的 WPF 实现：复用项目统一风格的 ConfirmWindow。</summary>
public sealed class DialogService : IDialogService
{
    public bool Confirm(string title, string message, string confirmText = "确认", bool danger = false)
    {
        var owner = Application.Current?.MainWindow;
        var window = new ConfirmWindow(title, message, confirmText, danger) { Owner = owner };
        return window.ShowDialog() == true;
    }
}
