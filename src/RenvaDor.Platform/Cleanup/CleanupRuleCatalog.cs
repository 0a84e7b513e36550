/*
 * Builds the fixed list of six cleanup rules, each a DirectoryCleanupRule paired with a category
 * that gives its name, risk level, administrator need and default selection. Paths come from the
 * Windows folder, the local application data folder and the temp path, and are resolved once each
 * time CreateAll runs. Five rules scan fixed directories. The browser rule checks for Chrome and
 * Edge user data folders when it is built, and lists the profile cache folders inside them each
 * time it scans.
 */
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.Cleanup;

namespace RenvaDor.Platform.Cleanup;

/// <summary>
/// Creates the built-in cleanup rule set with absolute, well-known paths. Every rule is a
/// <see cref="DirectoryCleanupRule"/> bound to fixed user or system directories.
/// </summary>
public static class CleanupRuleCatalog
{
    /// <summary>
    /// Returns a new list on each call, in the order written below, and all six rules share the
    /// given logger.
    /// </summary>
    public static IReadOnlyList<ICleanupRule> CreateAll(IAppLogger logger)
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string userTemp = Path.GetTempPath();
        // Both system paths are derived from the Windows folder. For example, C:\Windows becomes
        // C:\Windows\Temp and C:\Windows\SoftwareDistribution\Download.
        string systemTemp = Path.Combine(windows, "Temp");
        string updateDownload = Path.Combine(windows, "SoftwareDistribution", "Download");

        return new List<ICleanupRule>
        {
            UserTempRule(userTemp, logger),
            SystemTempRule(systemTemp, logger),
            UpdateCacheRule(updateDownload, logger),
            LogsRule(windows, localAppData, logger),
            ThumbnailCacheRule(Path.Combine(localAppData, "Microsoft", "Windows", "Explorer"), logger),
            BrowserCacheRule(localAppData, logger)
        };
    }

    private static ICleanupRule UserTempRule(string userTemp, IAppLogger logger)
    {
        var category = new CleanupCategory
        {
            Id = "user-temp",
            Name = "用户临时文件",
            Description = "当前账户临时目录中的缓存与中间文件，删除后应用程序会自动重建。",
            Risk = CleanupRiskLevel.Safe,
            SelectedByDefault = true
        };
        // One path serves as both the allowed root and the scanned root, with the default
        // recursive walk and no file filter.
        return new DirectoryCleanupRule(category, new[] { userTemp }, () => new[] { userTemp }, logger);
    }

    private static ICleanupRule SystemTempRule(string systemTemp, IAppLogger logger)
    {
        var category = new CleanupCategory
        {
            Id = "system-temp",
            Name = "系统临时文件",
            Description = "Windows\\Temp 目录，安装程序与系统服务留下的临时数据，被占用的文件会自动跳过。",
            Risk = CleanupRiskLevel.Cautious,
            RequiresAdministrator = true,
            SelectedByDefault = true
        };
        return new DirectoryCleanupRule(category, new[] { systemTemp }, () => new[] { systemTemp }, logger);
    }

    private static ICleanupRule UpdateCacheRule(string updateDownload, IAppLogger logger)
    {
        var category = new CleanupCategory
        {
            Id = "update-cache",
            Name = "Windows 更新缓存",
            Description = "已下载的更新安装包。清理不影响已安装的更新，但下次更新需要重新下载。",
            Risk = CleanupRiskLevel.Cautious,
            RequiresAdministrator = true,
            SelectedByDefault = false
        };
        return new DirectoryCleanupRule(category, new[] { updateDownload }, () => new[] { updateDownload }, logger);
    }

    private static ICleanupRule LogsRule(string windows, string localAppData, IAppLogger logger)
    {
        var category = new CleanupCategory
        {
            Id = "logs",
            Name = "日志与崩溃转储",
            Description = "系统日志、Windows 错误报告与程序崩溃转储文件，不影响系统运行。",
            Risk = CleanupRiskLevel.Safe,
            SelectedByDefault = true
        };
        // Four roots feed one category, and the provider returns this same array on every scan.
        // Roots that do not exist are skipped by the scan without being counted.
        var roots = new[]
        {
            Path.Combine(windows, "Logs"),
            Path.Combine(localAppData, "CrashDumps"),
            Path.Combine(localAppData, "Microsoft", "Windows", "WER", "ReportArchive"),
            Path.Combine(localAppData, "Microsoft", "Windows", "WER", "ReportQueue")
        };
        return new DirectoryCleanupRule(category, roots, () => roots, logger);
    }

    private static ICleanupRule ThumbnailCacheRule(string explorerCache, IAppLogger logger)
    {
        var category = new CleanupCategory
        {
            Id = "thumbcache",
            Name = "缩略图与图标缓存",
            Description = "资源管理器生成的缩略图数据库。被资源管理器占用的部分会跳过，重启后会自动重建。",
            Risk = CleanupRiskLevel.Safe,
            SelectedByDefault = true
        };
        // Only the top level of the Explorer folder is read (recursive: false), and only files
        // that pass IsThumbnailCacheFile are listed.
        return new DirectoryCleanupRule(category, new[] { explorerCache }, () => new[] { explorerCache },
            logger, recursive: false, fileFilter: IsThumbnailCacheFile);
    }

    private static ICleanupRule BrowserCacheRule(string localAppData, IAppLogger logger)
    {
        var category = new CleanupCategory
        {
            Id = "browser-cache",
            Name = "浏览器缓存",
            Description = "Chrome / Edge 的网页缓存与 GPU 缓存。清理前请尽量关闭浏览器，登录状态与书签不受影响。",
            Risk = CleanupRiskLevel.Cautious,
            SelectedByDefault = false
        };
        // Only cache sub-directories are ever enumerated — never User Data itself.
        var userDataRoots = GetBrowserUserDataRoots(localAppData).ToArray();
        // ToArray fixes which user data folders count when the rule is built, so a browser
        // installed later is missed until CreateAll runs again. Profiles, however, are listed
        // again on every scan, because the provider calls GetBrowserCacheDirectories afresh each
        // time.
        return new DirectoryCleanupRule(category, userDataRoots,
            () => GetBrowserCacheDirectories(userDataRoots), logger);
    }

    /// <summary>
    /// Matches on the file name alone, ignoring case. "thumbcache_256.db" and "IconCache.db" do not
    /// both pass: the first matches "thumbcache_", the second lacks the underscore, and
    /// "desktop.ini" fails.
    /// </summary>
    private static bool IsThumbnailCacheFile(string path)
    {
        string name = Path.GetFileName(path);
        return name.StartsWith("thumbcache_", StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith("iconcache_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This is a lazy iterator that yields each folder only if it exists when enumerated, so the
    /// result holds zero, one or two paths.
    /// </summary>
    private static IEnumerable<string> GetBrowserUserDataRoots(string localAppData)
    {
        string chrome = Path.Combine(localAppData, "Google", "Chrome", "User Data");
        if (Directory.Exists(chrome))
        {
            yield return chrome;
        }

        string edge = Path.Combine(localAppData, "Microsoft", "Edge", "User Data");
        if (Directory.Exists(edge))
        {
            yield return edge;
        }
    }

    /// <summary>
    /// For each user data folder, this collects the "Default" profile plus every directory matching
    /// "Profile *" (e.g. "Profile 1") and yields three cache paths per profile. These paths are not
    /// checked for existence here; the scan skips the missing ones.
    /// </summary>
    private static IEnumerable<string> GetBrowserCacheDirectories(IEnumerable<string> userDataRoots)
    {
        foreach (string root in userDataRoots)
        {
            var profiles = new List<string>();
            try
            {
                string defaultProfile = Path.Combine(root, "Default");
                if (Directory.Exists(defaultProfile))
                {
                    profiles.Add(defaultProfile);
                }

                profiles.AddRange(Directory.GetDirectories(root, "Profile *"));
            }
            catch (Exception)
            {
                // If listing profiles throws, the whole root is dropped, including a Default
                // profile already found, and no skip is recorded.
                continue;
            }

            foreach (string profile in profiles)
            {
                yield return Path.Combine(profile, "Cache", "Cache_Data");
                yield return Path.Combine(profile, "Code Cache");
                yield return Path.Combine(profile, "GPUCache");
            }
        }
    }
}
