/*
 * Lists Windows services whose start mode is Auto through one WMI query, and disables one by
 * writing the Disabled start type into its key under the Services registry key. Disable saves the
 * previous Start and DelayedAutostart values as "start|delayed". Enable writes both values back.
 * If the backup is missing or cannot be parsed, Enable uses automatic start and no delay instead.
 * Each Id is the prefix plus the service key name, and Disable and Enable strip the prefix to find
 * the key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.Startup;
using Microsoft.Win32;

namespace RenvaDor.Platform.Startup;

/// <summary>
/// 服务自启动来源：枚举启动类型为“自动”的 Windows 服务，禁用时将其改为“禁用”。
/// </summary>
/// <remarks>
/// 服务启动类型直接写在 HKLM\SYSTEM\CurrentControlSet\Services 下；修改 Start 值不影响当前
/// 已运行的服务，只影响下次启动。绝大多数服务需要管理员权限。
/// </remarks>
public sealed class ServiceStartupSource : IStartupSource
{
    private const string IdPrefix = "Service:";
    private const string ServicesSubKey = @"SYSTEM\CurrentControlSet\Services";

    // Windows 服务启动类型取值（winreg 的 Start）。
    private const int StartTypeAutomatic = 2;    // 自动
    private const int StartTypeDisabled = 4;     // 禁用

    private readonly IAppLogger _logger;

    public ServiceStartupSource(IAppLogger logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public StartupSource Kind => StartupSource.Service;

    /// <inheritdoc />
    public IReadOnlyList<StartupItem> Enumerate()
    {
        var items = new List<StartupItem>();

        // WMI 一次性查询所有“自动”启动的服务，包含显示名与可执行路径。
        try
        {
            // One query returns every service whose start mode is Auto, with its name, display
            // name, path and state. Enumeration does not read the registry.
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, DisplayName, PathName, State FROM Win32_Service WHERE StartMode = 'Auto'");
            using var services = searcher.Get();
            foreach (var item in services)
            {
                // If reading one result fails, the failure is logged and the loop goes on with the
                // next service.
                try
                {
                    var name = (string)item["Name"];
                    var displayName = item["DisplayName"] as string;
                    var pathName = item["PathName"] as string ?? string.Empty;
                    var state = item["State"] as string ?? string.Empty;

                    items.Add(new StartupItem
                    {
                        Id = IdPrefix + name,
                        Source = StartupSource.Service,
                        Name = string.IsNullOrWhiteSpace(displayName) ? name : displayName,
                        Command = pathName,
                        Publisher = ResolvePublisher(pathName),
                        Location = $@"HKLM\SYSTEM\CurrentControlSet\Services\{name}",
                        Detail = state == "Running" ? "正在运行" : "已停止",
                        Risk = StartupRiskLevel.Medium,
                        RequiresAdministrator = true,
                    });
                }
                catch (Exception ex)
                {
                    _logger.Warn($"读取自启动服务详情失败：{ex.Message}");
                }
                finally
                {
                    // Each result object is disposed in finally, so it is released whether or not
                    // its item was added.
                    item.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warn($"枚举自启动服务失败：{ex.Message}");
        }

        return items;
    }

    /// <inheritdoc />
    public StartupDisableOutcome Disable(StartupItem item)
    {
        // The service name is everything after the prefix length. The prefix itself is not
        // checked, so the Id is taken to be in the form Enumerate creates.
        var name = item.Id[IdPrefix.Length..];
        try
        {
            using var serviceKey = Registry.LocalMachine.OpenSubKey(ServicesSubKey + "\\" + name, writable: true);
            if (serviceKey is null)
            {
                return StartupDisableOutcome.Fail("服务注册表键不存在");
            }

            // A missing or non-integer Start is taken as automatic (2), and a missing
            // DelayedAutostart as 0, so the backup always holds two integers.
            var currentStart = serviceKey.GetValue("Start") is int startValue ? startValue : StartTypeAutomatic;
            var currentDelayed = serviceKey.GetValue("DelayedAutostart") is int delayedValue ? delayedValue : 0;

            // Only Start is changed here. DelayedAutostart is left as it is, and the remarks note
            // that a service already running keeps running.
            serviceKey.SetValue("Start", StartTypeDisabled, RegistryValueKind.DWord);

            // Example: a service with Start 2 and DelayedAutostart 1 gives the payload "2|1".
            var backup = new StartupBackupRecord
            {
                Item = item,
                RestorePayload = $"{currentStart}|{currentDelayed}",
                DisabledAt = DateTime.Now,
            };
            return StartupDisableOutcome.Ok(backup);
        }
        catch (UnauthorizedAccessException)
        {
            return StartupDisableOutcome.Fail("没有修改服务启动类型的权限，请以管理员身份运行后重试");
        }
        catch (Exception ex)
        {
            return StartupDisableOutcome.Fail(ex.Message);
        }
    }

    /// <inheritdoc />
    public bool Enable(StartupItem item, StartupBackupRecord? backup, out string? error)
    {
        error = null;
        var name = item.Id[IdPrefix.Length..];
        try
        {
            // These values are used when there is no backup or its payload cannot be parsed:
            // automatic start and no delay.
            var restoreStart = StartTypeAutomatic;
            var restoreDelayed = 0;
            if (backup?.RestorePayload is not null)
            {
                var parts = backup.RestorePayload.Split('|');
                // If the payload does not have exactly two parts, or its first part is not a
                // number, the whole payload is ignored and the fallback values stay.
                if (parts.Length == 2 && int.TryParse(parts[0], out var parsedStart))
                {
                    restoreStart = parsedStart;
                    // A non-numeric second part leaves restoreDelayed at 0, because TryParse
                    // writes 0 when it fails.
                    _ = int.TryParse(parts[1], out restoreDelayed);
                }
            }

            using var serviceKey = Registry.LocalMachine.OpenSubKey(ServicesSubKey + "\\" + name, writable: true);
            if (serviceKey is null)
            {
                error = "服务注册表键不存在";
                return false;
            }

            serviceKey.SetValue("Start", restoreStart, RegistryValueKind.DWord);
            // DelayedAutostart is written even when it is 0, so the value exists after enabling
            // whether or not it existed before.
            serviceKey.SetValue("DelayedAutostart", restoreDelayed, RegistryValueKind.DWord);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            error = "没有修改服务启动类型的权限，请以管理员身份运行后重试";
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    // —— 私有辅助 ——

    /// <summary>从服务可执行路径解析发布者（文件属性里的 CompanyName）。</summary>
    private static string? ResolvePublisher(string pathName)
    {
        try
        {
            var path = ExtractExecutablePath(pathName);
            if (path is null || !File.Exists(path))
            {
                return null;
            }

            var info = FileVersionInfo.GetVersionInfo(path);
            return string.IsNullOrWhiteSpace(info.CompanyName) ? null : info.CompanyName.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Unquoted paths end at " -" or " /" rather than at the first space, unlike the registry
    /// source, so install paths that contain spaces stay whole.
    /// </summary>
    private static string? ExtractExecutablePath(string command)
    {
        var trimmed = command.Trim();
        if (trimmed.StartsWith('"'))
        {
            var closing = trimmed.IndexOf('"', startIndex: 1);
            return closing > 1 ? trimmed[1..closing] : null;
        }

        // " -" is tried first, then " /". Example: "C:\Program Files\S\svc.exe -k x" gives
        // C:\Program Files\S\svc.exe.
        var spaceIndex = trimmed.IndexOf(" -", StringComparison.Ordinal);
        if (spaceIndex < 0)
        {
            spaceIndex = trimmed.IndexOf(" /", StringComparison.Ordinal);
        }

        // With neither marker, the whole trimmed path is used; a marker at index 0 also returns
        // the whole trimmed path.
        return spaceIndex > 0 ? trimmed[..spaceIndex] : trimmed;
    }
}
