using RenvaDor.Core.Models.Uninstall;

namespace RenvaDor.Core.Abstractions;

/// <summary>已安装软件的列出与卸载。</summary>
public interface IUninstallService
{
    /// <summary>
    /// LaunchUninstaller takes an InstalledApp.Id from this list.
    /// </summary>
    IReadOnlyList<InstalledApp> EnumerateApps();

    /// <summary>调起软件自带的卸载程序。</summary>
    UninstallLaunchOutcome LaunchUninstaller(string appId);
}
