/*
 * Lists installed programs from registry Uninstall keys and starts a chosen program's own
 * uninstaller. EnumerateApps walks each location, reads every entry's values once, drops repeats
 * that have the same display name and uninstall command, and builds an app from the values. Where
 * possible it adds an icon path and, for cryptic names, a product name taken from the executable.
 * Each app Id records the location's ViewName and the entry's key name. LaunchUninstaller parses
 * that Id, opens the same key again, and runs the UninstallString found there at launch time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.Uninstall;
using RenvaDor.Core.Services;
using Microsoft.Win32;

namespace RenvaDor.Platform.Uninstall
{
    /// <summary>
    /// 软件卸载：枚举「已安装的应用和功能」注册表条目，并在用户确认后调起软件自带的卸载程序。
    /// </summary>
    /// <remarks>
    /// 只读取两处<c>Uninstall</c>注册表分支：64 位注册表视图（<see cref="RegistryView.Registry64"/>）
    /// 与 32 位注册表视图（<see cref="RegistryView.Registry32"/>），再分别区分 <c>HKEY_LOCAL_MACHINE</c>
    /// （机器级安装）与 <c>HKEY_CURRENT_USER</c>（单用户安装）。在 64 位系统上分别用 WOW6432Node 视图打开，
    /// 才能拿到完整的安装列表。
    /// </remarks>
    public sealed class UninstallService : IUninstallService
    {
        /// <summary>卸载注册表分支，位于「已安装的应用和功能」（旧称<b>添加或删除程序</b>）。</summary>
        private const string UninstallSubKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// App Ids have the form prefix|ViewName|entry name. TryParseId depends on this exact
        /// layout.
        /// </summary>
        private static readonly string IdPrefix = "Uninstall";
        private static readonly string IdSeparator = "|";

        private readonly IReadOnlyList<UninstallRegistryLocation> _locations;
        private readonly IAppLogger _logger;

        /// <param name="logger">日志记录器。</param>
        /// <param name="locations">
        /// 自定义的枚举来源；为 <see langword="null"/> 时采用默认的 <c>Uninstall</c> 注册表分支。
        /// </param>
        public UninstallService(IAppLogger logger, IReadOnlyList<UninstallRegistryLocation> locations = null)
        {
            _logger = logger;
            _locations = locations ?? CreateDefaultLocations();
        }

        /// <inheritdoc />
        public IReadOnlyList<InstalledApp> EnumerateApps()
        {
            List<InstalledApp> apps = new List<InstalledApp>();
            // Duplicates are detected without regard to case and across all locations, so the
            // first location listed wins.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (UninstallRegistryLocation location in _locations)
            {
                try
                {
                    using RegistryKey baseKey = RegistryKey.OpenBaseKey(location.Hive, location.View);
                    using RegistryKey uninstallKey = baseKey.OpenSubKey(location.SubKey);
                    if (uninstallKey is null)
                    {
                        continue;
                    }

                    // Gives the readable key path shown on each app, for example "HKLM 64
                    // 位\Software\...\Uninstall" followed by the entry name.
                    string viewDir = $"{location.ViewName}\\{location.SubKey}";

                    // 直接遍历各条目，一次性拿到全部值，避免再去逐个重开注册表。
                    foreach (string entryName in uninstallKey.GetSubKeyNames())
                    {
                        try
                        {
                            using RegistryKey entryKey = uninstallKey.OpenSubKey(entryName);
                            if (entryKey is null)
                            {
                                continue;
                            }

                            // Case-insensitive lookup lets "DisplayName" match however the
                            // installer capitalised the value name.
                            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            foreach (string valueName in entryKey.GetValueNames())
                            {
                                values[valueName] = entryKey.GetValue(valueName);
                            }

                            // 不同视图下可能重复列出同一软件，用“名称 + 卸载命令”去重。
                            string uninstallString = values.TryGetValue("UninstallString", out object uv) ? uv as string : null;
                            string displayName = values.TryGetValue("DisplayName", out object dv) ? dv as string : null;
                            // A missing name or command becomes an empty part. Entries lacking
                            // both therefore all share the identity "|" and only the first one is
                            // kept.
                            string identity = displayName + IdSeparator + uninstallString;
                            // The identity is recorded before TryCreate runs. If TryCreate rejects
                            // this entry, a later copy in another view is skipped as well.
                            if (!seen.Add(identity))
                            {
                                continue;
                            }

                            // For example, entry {ABC} under "HKLM 64 位" gets Id "Uninstall|HKLM
                            // 64 位|{ABC}".
                            string id = $"{IdPrefix}{IdSeparator}{location.ViewName}{IdSeparator}{entryName}";
                            string registryKey = $"{viewDir}\\{entryName}";
                            // TryCreate decides whether the values form a listable app. Entries it
                            // returns null for are left out.
                            InstalledApp app = UninstallEntryFactory.TryCreate(id, registryKey, values);
                            if (app is not null)
                            {
                                apps.Add(EnrichApp(app, values));
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn($"读取卸载条目失败（{location.ViewName}\\{entryName}）：{ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn($"枚举卸载注册表失败（{location.ViewName}）：{ex.Message}");
                }
            }

            // 按占用空间从大到小排列，占用空间最大的条目排在最前面。
            // 未记录占用空间的条目按 0 计，相同大小时按名称排序确保列表稳定。
            return apps
                .OrderByDescending(app => app.EstimatedSizeKb ?? 0)
                .ThenBy(app => app.Name, StringComparer.CurrentCulture)
                .ToList();
        }

        /// <summary>
        /// Adds extra details on a best-effort basis. Version resources are read only when the name
        /// counts as cryptic and an executable was found. Publisher is filled only when the entry
        /// has none of its own. Any failure returns the app unchanged.
        /// </summary>
        private InstalledApp EnrichApp(InstalledApp app, IReadOnlyDictionary<string, object> values)
        {
            try
            {
                string? iconPath = ResolveIconPath(app, values);
                string? identifiedName = null;
                string? publisher = null;

                if (UninstallDisplayNameResolver.IsCryptic(app.Name) && iconPath is not null)
                {
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(iconPath);
                    identifiedName = UninstallMetadataResolver.PickIdentifiedName(versionInfo.ProductName, versionInfo.FileDescription);

                    if (string.IsNullOrWhiteSpace(app.Publisher) && !string.IsNullOrWhiteSpace(versionInfo.CompanyName))
                    {
                        publisher = versionInfo.CompanyName.Trim();
                    }
                }

                // When there is neither a better name nor an icon there is nothing to add, so the
                // original app is returned without calling Enrich.
                if (identifiedName is null && iconPath is null)
                {
                    return app;
                }

                return app.Enrich(identifiedName, iconPath, publisher);
            }
            catch (Exception ex)
            {
                _logger.Warn($"解析软件识别信息失败（{app.Name}）：{ex.Message}");
                return app;
            }
        }

        /// <summary>
        /// The DisplayIcon value is tried first, and its resolved path is kept only if the file
        /// exists. Otherwise the executable part of UninstallString is used, after expanding
        /// variables, but only when it ends in .exe and exists. Anything else gives null.
        /// </summary>
        private static string? ResolveIconPath(InstalledApp app, IReadOnlyDictionary<string, object> values)
        {
            string displayIcon = values.TryGetValue("DisplayIcon", out object dv) ? dv as string : null;
            string iconPath = UninstallMetadataResolver.TryResolveIconPath(displayIcon);

            if (iconPath is not null && File.Exists(iconPath))
            {
                return iconPath;
            }

            // 回退：从卸载命令中解析（很多程序 UninstallString 就是 .exe 路径）
            if (values.TryGetValue("UninstallString", out object v) && v is string command &&
                UninstallCommandParser.TrySplit(command, out string? executablePath, out _))
            {
                string expanded = Environment.ExpandEnvironmentVariables(executablePath).Trim();
                if (expanded.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(expanded))
                {
                    return expanded;
                }
            }

            return null;
        }

        /// <inheritdoc />
        public UninstallLaunchOutcome LaunchUninstaller(string appId)
        {
            // The uninstall command is not kept from enumeration. The Id only tells where to read
            // it again, so a stale list reports the entry as gone instead of running an old
            // command.
            if (!TryParseId(appId, out string viewName, out string entryName))
            {
                return UninstallLaunchOutcome.Fail("无法解析软件的注册表位置");
            }

            // The location is matched by ViewName alone. Ids from enumeration resolve here only
            // while ViewName values stay unique and unchanged.
            UninstallRegistryLocation location = _locations.FirstOrDefault(item => item.ViewName == viewName);
            if (location is null)
            {
                return UninstallLaunchOutcome.Fail("软件的注册表位置无效");
            }

            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(location.Hive, location.View);
                using RegistryKey uninstallKey = baseKey.OpenSubKey(location.SubKey);
                using RegistryKey entryKey = uninstallKey?.OpenSubKey(entryName);
                // The uninstall key or the entry may have been removed since the list was built.
                // The null-conditional opens let both cases reach this check.
                if (entryKey is null)
                {
                    return UninstallLaunchOutcome.Fail("该软件可能已被卸载，请刷新列表");
                }

                string command = entryKey.GetValue("UninstallString") as string;
                if (string.IsNullOrWhiteSpace(command))
                {
                    return UninstallLaunchOutcome.Fail("该软件没有提供卸载命令");
                }

                // TrySplit separates the executable from its arguments. The file check below looks
                // only at the executable part.
                if (!UninstallCommandParser.TrySplit(command, out string fileName, out string? arguments))
                {
                    return UninstallLaunchOutcome.Fail("无法解析卸载命令");
                }

                // 注册表值里可能含 %ProgramFiles% 这类环境变量，必须先展开才能定位可执行文件。
                fileName = Environment.ExpandEnvironmentVariables(fileName);
                if (!File.Exists(fileName))
                {
                    return UninstallLaunchOutcome.Fail("卸载程序不存在或已被移动：" + fileName);
                }

                // The command line is logged before launch, so it appears in the log even if the
                // start fails.
                _logger.Info("调起卸载程序：" + fileName + " " + arguments);

                // 将卸载命令交给操作系统的 Shell 执行，由它负责选择关联的程序（通常就是调用安装器自带的卸载程序）。
                using Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = true,
                });

                // With shell execute, Process.Start can return null when no new process is
                // started, which is reported as a failure. Disposing the Process releases only the
                // handle and does not wait for the uninstaller to finish.
                return process is null ? UninstallLaunchOutcome.Fail("卸载程序启动失败") : UninstallLaunchOutcome.Ok();
            }
            catch (Exception ex)
            {
                _logger.Error($"调起卸载程序失败（{appId}）", ex);
                return UninstallLaunchOutcome.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Covers both hives in both registry views. The ViewName strings become part of every app
        /// Id and are what LaunchUninstaller searches for.
        /// </summary>
        private static IReadOnlyList<UninstallRegistryLocation> CreateDefaultLocations()
        {
            return new[]
            {
                new UninstallRegistryLocation(RegistryHive.LocalMachine, RegistryView.Registry64, UninstallSubKey, "HKLM 64 位"),
                new UninstallRegistryLocation(RegistryHive.LocalMachine, RegistryView.Registry32, UninstallSubKey, "HKLM 32 位"),
                new UninstallRegistryLocation(RegistryHive.CurrentUser, RegistryView.Registry64, UninstallSubKey, "HKCU 64 位"),
                new UninstallRegistryLocation(RegistryHive.CurrentUser, RegistryView.Registry32, UninstallSubKey, "HKCU 32 位"),
            };
        }

        /// <summary>
        /// 解析条目 Id，依次取出注册表位置名与卸载项名。
        /// 注意<b>只能拆分 3 段</b>——卸载项名自身可能含有分隔符字符。
        /// </summary>
        private static bool TryParseId(string id, out string viewName, out string entryName)
        {
            viewName = string.Empty;
            entryName = string.Empty;

            // The count of 3 keeps any '|' inside the entry name in the last part. For example,
            // "Uninstall|HKCU 32 位|A|B" gives view "HKCU 32 位" and entry "A|B".
            string[] parts = id.Split(IdSeparator, 3, StringSplitOptions.None);
            if (parts.Length != 3 || parts[0] != IdPrefix)
            {
                return false;
            }

            viewName = parts[1];
            entryName = parts[2];
            // An empty view or entry name makes parsing fail even when three parts were found.
            return viewName.Length > 0 && entryName.Length > 0;
        }
    }
}
