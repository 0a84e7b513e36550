/*
 * Tests the helpers that turn uninstall registry values into InstalledApp entries.
 * UninstallEntryFactory trims fields and drops non-app entries, UninstallCommandParser splits an
 * uninstall command, and UninstallMetadataResolver and UninstallDisplayNameResolver handle icon
 * paths and GUID-like names. It also checks the display texts that InstalledApp derives.
 */
using RenvaDor.Core.Models.Uninstall;
using RenvaDor.Core.Services;

namespace RenvaDor.Tests.Core;

public sealed class UninstallEntryTests
{
    /// <summary>
    /// Returns baseline values for a valid entry. Each extra pair overrides or adds a value by
    /// name, and a pair can also set a value to null.
    /// </summary>
    private static Dictionary<string, object?> Values(params (string Name, object? Value)[] extra)
    {
        var values = new Dictionary<string, object?>
        {
            ["DisplayName"] = "  Demo App ",
            ["UninstallString"] = "\"C:\\Apps\\Demo\\unins000.exe\" /SILENT",
            ["DisplayVersion"] = " 1.2 ",
            ["Publisher"] = "  ",
            ["EstimatedSize"] = 2048
        };
        foreach (var (name, value) in extra)
        {
            values[name] = value;
        }

        return values;
    }

    [Fact]
    public void TryCreate_BuildsTheEntryWithTrimmedFields()
    {
        // Name and version are trimmed, a whitespace-only Publisher becomes null, and
        // EstimatedSize passes through as kilobytes.
        var app = UninstallEntryFactory.TryCreate("id-1", "HKLM 64 位\\Uninstall\\Demo", Values());

        Assert.NotNull(app);
        Assert.Equal("Demo App", app.Name);
        Assert.Equal("1.2", app.DisplayVersion);
        Assert.Null(app.Publisher);
        Assert.Equal(2048, app.EstimatedSizeKb);
        Assert.Equal("HKLM 64 位\\Uninstall\\Demo", app.RegistryLocation);
    }

    [Fact]
    public void TryCreate_DropsEntriesThatAreNotStandaloneUninstallableApps()
    {
        // Each of these is dropped: a blank name, a system-component flag, a parent key, a
        // security-update release type, and a missing uninstall command.
        Assert.Null(UninstallEntryFactory.TryCreate("a", "r", Values(("DisplayName", " "))));
        Assert.Null(UninstallEntryFactory.TryCreate("a", "r", Values(("SystemComponent", 1))));
        Assert.Null(UninstallEntryFactory.TryCreate("a", "r", Values(("ParentKeyName", "Updates"))));
        Assert.Null(UninstallEntryFactory.TryCreate("a", "r", Values(("ReleaseType", "Security Update"))));
        Assert.Null(UninstallEntryFactory.TryCreate("a", "r", Values(("UninstallString", null))));
        // An EstimatedSize of 0 still keeps the entry, but its size is reported as unknown (null).
        Assert.Null(UninstallEntryFactory.TryCreate("a", "r", Values(("EstimatedSize", 0)))!.EstimatedSizeKb);
    }

    [Fact]
    public void TrySplit_SeparatesExecutableFromArguments()
    {
        Assert.True(UninstallCommandParser.TrySplit("\"C:\\Program Files\\App\\unins000.exe\" /SILENT", out var quoted, out var quotedArgs));
        Assert.Equal(("C:\\Program Files\\App\\unins000.exe", "/SILENT"), (quoted, quotedArgs));

        // Without quotes, the path that contains spaces is still split right after ".exe", leaving
        // "/S" as the arguments.
        Assert.True(UninstallCommandParser.TrySplit("C:\\Program Files\\App\\uninst.exe /S", out var bare, out var bareArgs));
        Assert.Equal(("C:\\Program Files\\App\\uninst.exe", "/S"), (bare, bareArgs));

        // A first token with no extension, such as "MsiExec", is taken whole as the executable.
        Assert.True(UninstallCommandParser.TrySplit("MsiExec /X{123}", out var noExtension, out var noExtensionArgs));
        Assert.Equal(("MsiExec", "/X{123}"), (noExtension, noExtensionArgs));

        Assert.False(UninstallCommandParser.TrySplit("   ", out _, out _));
    }

    [Fact]
    public void TryResolveIconPath_StripsDecorationsAndRejectsNonFiles()
    {
        // A leading '@', the surrounding quotes and a trailing ",index" are stripped, with or
        // without a space before the index.
        Assert.Equal("C:\\App\\app.exe", UninstallMetadataResolver.TryResolveIconPath("@\"C:\\App\\app.exe\",3"));
        Assert.Equal("C:\\App\\app.exe", UninstallMetadataResolver.TryResolveIconPath("\"C:\\App\\app.exe\", 0"));
        // A braced GUID and a bare word are not file paths, so both yield null.
        Assert.Null(UninstallMetadataResolver.TryResolveIconPath("{8E0C1A32-24B8-4B5A-9E0C-4D6C2A3F1B11}"));
        Assert.Null(UninstallMetadataResolver.TryResolveIconPath("FriendlyAppName"));
        Assert.Null(UninstallMetadataResolver.TryResolveIconPath(null));
    }

    [Fact]
    public void PickIdentifiedName_SkipsGuidPlaceholderNames()
    {
        // GUID-like text counts as cryptic both in dashed form and as 32 braced hex digits without
        // dashes.
        Assert.True(UninstallDisplayNameResolver.IsCryptic("f4c2024c-4de4-4b05-827b-67ed777aba9f"));
        Assert.True(UninstallDisplayNameResolver.IsCryptic("{F4C2024C4DE44B05827B67ED777ABA9F}"));
        Assert.False(UninstallDisplayNameResolver.IsCryptic("Visual Studio Code"));
        Assert.False(UninstallDisplayNameResolver.IsCryptic(null));

        // When the registered name is cryptic, the trimmed alternative name is picked. When
        // neither value is usable, the result is null.
        Assert.Equal("Demo Tool", UninstallMetadataResolver.PickIdentifiedName("f4c2024c-4de4-4b05-827b-67ed777aba9f", " Demo Tool "));
        Assert.Null(UninstallMetadataResolver.PickIdentifiedName(" ", null));
    }

    [Fact]
    public void InstalledApp_DisplayTextsFollowTheIdentifiedName()
    {
        // 1536 KB is shown as "1.5 MB". A missing version or publisher gets placeholder text.
        var plain = new InstalledApp { Name = "Demo", EstimatedSizeKb = 1536 };
        Assert.Equal(("Demo", false), (plain.DisplayTitle, plain.HasIdentifiedName));
        Assert.Equal(("版本未知", "1.5 MB", "未知发布者"), (plain.VersionText, plain.SizeText, plain.DetailText));

        // Enrich supplies an identified name and an icon path. The title switches to that name,
        // and the detail keeps the publisher and appends the original registered name after " · ".
        var cryptic = new InstalledApp { Name = "f4c2024c-4de4-4b05-827b-67ed777aba9f", DisplayVersion = "2.0", Publisher = "Old" }
            .Enrich("Demo Tool", "C:\\App\\app.exe", null);
        Assert.Equal(("Demo Tool", true), (cryptic.DisplayTitle, cryptic.HasIdentifiedName));
        Assert.Equal(("版本 2.0", "大小未知"), (cryptic.VersionText, cryptic.SizeText));
        Assert.Equal("Old · 登记名 f4c2024c-4de4-4b05-827b-67ed777aba9f", cryptic.DetailText);
        Assert.Equal("C:\\App\\app.exe", cryptic.IconPath);
    }
}
