using RenvaDor.Core.Models.Startup;

namespace RenvaDor.Core.Abstractions;

/// <summary>开机自启项管理：列出、禁用、重新启用。</summary>
public interface IStartupService
{
    IReadOnlyList<StartupItem> Refresh();

    /// <summary>
    /// itemId is a StartupItem.Id from Refresh. On false, error holds the reason.
    /// </summary>
    bool Disable(string itemId, out string? error);

    bool Enable(string itemId, out string? error);
}
