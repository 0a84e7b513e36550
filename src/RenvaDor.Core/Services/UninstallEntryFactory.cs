/*
 * Turns one uninstall registry entry's values into an InstalledApp. It returns null for entries
 * with no display name, system components, child entries under Updates, security updates, update
 * rollups, hotfixes, and entries with no uninstall command. Kept entries get trimmed text fields,
 * with blank ones set to null, and a size only when it is positive.
 */
using RenvaDor.Core.Models.Uninstall;

namespace RenvaDor.Core.Services;

/// <summary>
/// 把一条“已读出的注册表条目属性”拼成 <see cref="InstalledApp"/>，收掉系统组件、
/// 子更新、补丁以及没有卸载命令的非安装条目。
/// </summary>
public static class UninstallEntryFactory
{
    /// <summary>
    /// 试图把一个子键的属性拼成条目。条目没有可读的 DisplayName、没有卸载命令或属于被收掉的类别 → 返回 null。
    /// </summary>
    public static InstalledApp? TryCreate(
        string id,
        string registryLocation,
        IReadOnlyDictionary<string, object?> values)
    {
        var displayName = ReadString(values, "DisplayName");
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return null;
        }

        // 系统组件：不面向用户单独卸载
        if (ReadDword(values, "SystemComponent") >= 1)
        {
            return null;
        }

        // 子条目：卸载父项时它会一起消失，不让用户单独卸
        if (ReadString(values, "ParentKeyName") == "Updates")
        {
            return null;
        }

        // 补丁 / 补充包：不是独立应用，单独卸会坏环境
        var releaseType = ReadString(values, "ReleaseType");
        // Exact, case-sensitive matches; any other release type is kept.
        if (releaseType is "Security Update" or "Update Rollup" or "Hotfix")
        {
            return null;
        }

        // 没有卸载命令的条目本来就不能卸，硬挂一行只会出“暂无法卸载”的死条目
        if (string.IsNullOrWhiteSpace(ReadString(values, "UninstallString")))
        {
            return null;
        }

        long? estimatedSizeKb = null;
        // Zero, negative or non-integer sizes leave EstimatedSizeKb null; e.g. 20480 is kept as
        // 20480 KB.
        var size = ReadDword(values, "EstimatedSize");
        if (size > 0)
        {
            estimatedSizeKb = size;
        }

        return new InstalledApp
        {
            Id = id,
            Name = displayName.Trim(),
            DisplayVersion = Normalize(ReadString(values, "DisplayVersion")),
            Publisher = Normalize(ReadString(values, "Publisher")),
            InstallLocation = Normalize(ReadString(values, "InstallLocation")),
            EstimatedSizeKb = estimatedSizeKb,
            RegistryLocation = registryLocation,
            QuietUninstallString = Normalize(ReadString(values, "QuietUninstallString"))
        };
    }

    private static string? Normalize(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    private static string? ReadString(IReadOnlyDictionary<string, object?> values, string name)
    {
        // A value of any other type, such as a string array, reads as null.
        return values.TryGetValue(name, out var value) ? value as string : null;
    }

    /// <summary>读取 DWORD；注册表里可能读出 int 或 long，统一返回 long。</summary>
    private static long ReadDword(IReadOnlyDictionary<string, object?> values, string name)
    {
        // A missing key and a null value both read as 0, so SystemComponent and EstimatedSize are
        // then treated as unset.
        if (!values.TryGetValue(name, out var value) || value == null)
        {
            return 0;
        }

        // Any other type, such as a numeric string, counts as 0, so a SystemComponent given as
        // text does not hide the entry.
        return value switch
        {
            int i => i,
            long l => l,
            _ => 0
        };
    }
}
