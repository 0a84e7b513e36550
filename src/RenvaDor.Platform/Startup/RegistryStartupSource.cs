/*
 * Lists startup commands stored as string values under a configurable set of Run-style registry
 * keys, disables one by deleting its value, and restores it by writing the value back. Enumerate
 * builds each Id from a prefix, the hive name, the subkey and the value name, joined by "|".
 * Disable, and Enable when it has no backup, recover the location from that Id through TryParseId.
 * The backup payload holds the hive as its integer enum value, the subkey, the value name and the
 * command. Enable parses that payload and writes back exactly that one value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.Startup;
using Microsoft.Win32;

namespace RenvaDor.Platform.Startup;

/// <summary>代表一处具体的注册表启动项位置。</summary>
public sealed record StartupRegistryLocation(
    RegistryHive Hive,
    string SubKey,
    string ViewName,
    bool RequiresAdministrator,
    StartupRiskLevel Risk);

/// <summary>
/// 注册表自启动来源：枚举常见 Run 键下的启动项，并通过删除/恢复对应的键值实现禁用与启用。
/// </summary>
/// <remarks>
/// 启动项编号格式为 hive|子键|值名。写入 HKCU 之外的机器级位置通常需要管理员权限。
/// </remarks>
public sealed class RegistryStartupSource : IStartupSource
{
    /// <summary>
    /// Every Id made here starts with this prefix, and TryParseId rejects any Id without it.
    /// </summary>
    private const string IdPrefix = "Registry:";
    private static readonly string IdSeparator = "|";

    private readonly IReadOnlyList<StartupRegistryLocation> _locations;
    private readonly IAppLogger _logger;

    public RegistryStartupSource(IAppLogger logger, IReadOnlyList<StartupRegistryLocation>? locations = null)
    {
        _logger = logger;
        // A null list means the three default Run keys from CreateDefaultLocations are used.
        _locations = locations ?? CreateDefaultLocations();
    }

    /// <inheritdoc />
    public StartupSource Kind => StartupSource.RegistryRun;

    /// <inheritdoc />
    public IReadOnlyList<StartupItem> Enumerate()
    {
        var items = new List<StartupItem>();
        foreach (var location in _locations)
        {
            // Each location has its own try, so one key that cannot be read only logs a warning
            // while the others are still listed.
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(location.Hive, RegistryView.Default);
                using var runKey = baseKey.OpenSubKey(location.SubKey);
                // A missing Run key is not an error; that location simply adds no items.
                if (runKey is null)
                {
                    continue;
                }

                foreach (var valueName in runKey.GetValueNames())
                {
                    // Skips the unnamed default value, whose name comes back as an empty string.
                    if (string.IsNullOrEmpty(valueName))
                    {
                        continue;
                    }

                    // Only string data counts as a command; values of other types, and blank
                    // strings, are left out.
                    if (runKey.GetValue(valueName) is not string command || string.IsNullOrWhiteSpace(command))
                    {
                        continue;
                    }

                    // Example Id for value "Foo" in the per-user key:
                    // "Registry:CurrentUser|Software\Microsoft\Windows\CurrentVersion\Run|Foo",
                    // with the hive written as its enum name.
                    items.Add(new StartupItem
                    {
                        Id = $"{IdPrefix}{location.Hive}{IdSeparator}{location.SubKey}{IdSeparator}{valueName}",
                        Source = StartupSource.RegistryRun,
                        Name = valueName,
                        Command = command,
                        Publisher = ResolvePublisher(command),
                        Location = $"{location.ViewName}\\{location.SubKey}",
                        Risk = location.Risk,
                        RequiresAdministrator = location.RequiresAdministrator,
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.Warn($"枚举注册表启动项失败（{location.ViewName}\\{location.SubKey}）：{ex.Message}");
            }
        }

        return items;
    }

    /// <inheritdoc />
    public StartupDisableOutcome Disable(StartupItem item)
    {
        // The location comes from the Id, not from the Location text, so an Id without the prefix
        // or with fewer than three parts fails before the registry is touched.
        if (!TryParseId(item.Id, out var hive, out var subKey, out var valueName))
        {
            return StartupDisableOutcome.Fail("无法解析注册表启动项位置");
        }

        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            using var runKey = baseKey.OpenSubKey(subKey, writable: true);
            if (runKey is null)
            {
                return StartupDisableOutcome.Fail("注册表键不存在");
            }

            // The command is read again from the registry rather than taken from the item, so the
            // backup holds what was actually deleted.
            if (runKey.GetValue(valueName) is not string command || string.IsNullOrWhiteSpace(command))
            {
                return StartupDisableOutcome.Fail("启动项已不存在");
            }

            runKey.DeleteValue(valueName, throwOnMissingValue: false);
            var backup = new StartupBackupRecord
            {
                Item = item,
                RestorePayload = $"{(int)hive}{IdSeparator}{subKey}{IdSeparator}{valueName}{IdSeparator}{command}",
                DisabledAt = DateTime.Now,
            };
            return StartupDisableOutcome.Ok(backup);
        }
        catch (UnauthorizedAccessException)
        {
            return StartupDisableOutcome.Fail("没有写入注册表的权限，请以管理员身份运行后重试");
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
        try
        {
            // A backup takes priority; without one, the payload is rebuilt from the Id and
            // item.Command in the same four-part format, so both paths share the parsing below.
            var payload = backup?.RestorePayload;
            if (payload is null)
            {
                // 没有备份时退化为使用条目自身保存的命令行位置信息恢复。
                if (!TryParseId(item.Id, out var parsedHive, out var parsedSubKey, out var parsedName))
                {
                    error = "无法解析注册表启动项位置";
                    return false;
                }

                payload = $"{(int)parsedHive}{IdSeparator}{parsedSubKey}{IdSeparator}{parsedName}{IdSeparator}{item.Command}";
            }

            var parts = payload.Split(new[] { IdSeparator }, 4, StringSplitOptions.None);
            if (parts.Length != 4)
            {
                error = "备份数据不完整";
                return false;
            }

            // A non-numeric first part makes int.Parse throw, and the general catch turns that
            // into the error text.
            var hive = (RegistryHive)int.Parse(parts[0]);
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            // Opens only an existing key and never creates one, so a Run key removed since
            // disabling ends in failure.
            using var runKey = baseKey.OpenSubKey(parts[1], writable: true);
            if (runKey is null)
            {
                error = "注册表键不存在";
                return false;
            }

            runKey.SetValue(parts[2], parts[3]);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            error = "没有写入注册表的权限，请以管理员身份运行后重试";
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    // —— 私有辅助 ——

    private static IReadOnlyList<StartupRegistryLocation> CreateDefaultLocations() =>
        new StartupRegistryLocation[]
        {
            new(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", "HKCU", false, StartupRiskLevel.Low),
            new(RegistryHive.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run", "HKLM", true, StartupRiskLevel.Medium),
            new(RegistryHive.LocalMachine, @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Run", "HKLM (32 位)", true, StartupRiskLevel.Medium),
        };

    private static bool TryParseId(string id, out RegistryHive hive, out string subKey, out string valueName)
    {
        hive = default;
        subKey = string.Empty;
        valueName = string.Empty;
        if (!id.StartsWith(IdPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        // A count of 3 leaves any further "|" inside the value name; Enum.TryParse accepts the
        // enum name that Enumerate writes.
        var parts = id[IdPrefix.Length..].Split(new[] { IdSeparator }, 3, StringSplitOptions.None);
        if (parts.Length != 3 || !Enum.TryParse(parts[0], out hive))
        {
            return false;
        }

        subKey = parts[1];
        valueName = parts[2];
        return true;
    }

    /// <summary>
    /// Any failure, such as an unreadable file or a malformed path, gives null instead of an
    /// exception, so a missing publisher never stops enumeration.
    /// </summary>
    private static string? ResolvePublisher(string command)
    {
        try
        {
            var path = ExtractExecutablePath(command);
            if (path is null)
            {
                return null;
            }

            // Variables such as %ProgramFiles% are expanded before the existence check.
            path = Environment.ExpandEnvironmentVariables(path);
            if (!File.Exists(path))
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

    /// <summary>从命令行提取可执行文件路径（处理带引号与不带引号两种形式）。</summary>
    private static string? ExtractExecutablePath(string command)
    {
        var trimmed = command.Trim();
        if (trimmed.StartsWith('"'))
        {
            var closing = trimmed.IndexOf('"', startIndex: 1);
            // Takes the text between the first pair of quotes, so "\"C:\A B\x.exe\" /min" gives
            // C:\A B\x.exe. An empty pair or a missing closing quote gives null.
            return closing > 1 ? trimmed[1..closing] : null;
        }

        // An unquoted command ends at its first space, so "C:\x.exe /min" gives C:\x.exe. A
        // command with no space is returned whole.
        var spaceIndex = trimmed.IndexOf(' ');
        return spaceIndex > 0 ? trimmed[..spaceIndex] : trimmed;
    }
}
