using RenvaDor.Core.Formatting;

namespace RenvaDor.Core.Models.Uninstall;

/// <summary>一款已登记的可卸载软件（来自 Uninstall 注册表条目）。</summary>
public sealed class InstalledApp
{
    /// <summary>
    /// The value LaunchUninstaller expects.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    /// <summary>注册表里的 DisplayName。</summary>
    public string Name { get; init; } = string.Empty;
    public string? DisplayVersion { get; init; }
    public string? Publisher { get; init; }
    public string? InstallLocation { get; init; }
    /// <summary>
    /// In KB. SizeText multiplies by 1024 before formatting.
    /// </summary>
    public long? EstimatedSizeKb { get; init; }
    public string RegistryLocation { get; init; } = string.Empty;
    public string? QuietUninstallString { get; init; }
    public string? IconPath { get; init; }
    /// <summary>DisplayName 是 GUID 占位名时，从程序文件版本信息识别出的名字。</summary>
    public string? IdentifiedName { get; init; }

    /// <summary>
    /// Only null falls back to Name; any non-null IdentifiedName, even empty, is shown.
    /// </summary>
    public string DisplayTitle => IdentifiedName ?? Name;

    public bool HasIdentifiedName => IdentifiedName is not null;

    public string VersionText => DisplayVersion is null ? "版本未知" : "版本 " + DisplayVersion;

    /// <summary>
    /// Example: 2048 KB gives 2097152 bytes, formatted as "2 MB".
    /// </summary>
    public string SizeText => EstimatedSizeKb is { } sizeKb ? SizeFormatter.Format(sizeKb * 1024) : "大小未知";

    public string DetailText
    {
        get
        {
            var publisher = Publisher ?? "未知发布者";
            // The registered name is added only when an identified name replaces it as the title.
            return HasIdentifiedName ? $"{publisher} · 登记名 {Name}" : publisher;
        }
    }

    /// <summary>补上识别名、图标路径与发布者（为 null 的参数保留原值）。</summary>
    public InstalledApp Enrich(string? identifiedName, string? iconPath, string? publisher) => new()
    {
        Id = Id,
        Name = Name,
        DisplayVersion = DisplayVersion,
        Publisher = publisher ?? Publisher,
        InstallLocation = InstallLocation,
        EstimatedSizeKb = EstimatedSizeKb,
        RegistryLocation = RegistryLocation,
        QuietUninstallString = QuietUninstallString,
        IconPath = iconPath ?? IconPath,
        IdentifiedName = identifiedName ?? IdentifiedName
    };
}

/// <summary>调起卸载程序的结果。</summary>
public sealed class UninstallLaunchOutcome
{
    public bool Success { get; init; }
    public string? Error { get; init; }

    public static UninstallLaunchOutcome Ok() => new() { Success = true };

    /// <summary>
    /// Only Error is set, so Success stays false.
    /// </summary>
    public static UninstallLaunchOutcome Fail(string error) => new() { Error = error };
}
