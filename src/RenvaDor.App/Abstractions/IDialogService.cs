/*
 * Declares a yes/no confirmation prompt with optional button text and a danger flag.
 */
namespace RenvaDor.App.Abstractions;

public interface IDialogService
{
    bool Confirm(string title, string message, string confirmText = "确认", bool danger = false);
}
