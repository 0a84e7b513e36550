/*
 * Checks that StartupService.Refresh carries on past a source whose enumeration throws. It also
 * checks that enabling an item fails, and leaves its backup record in place, when the moved file
 * has vanished.
 */
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.Startup;
using RenvaDor.Core.Services;
using RenvaDor.Platform.Startup;
using RenvaDor.Platform.Storage;

namespace RenvaDor.Tests.Platform;

public sealed class StartupRuleTests
{
    private sealed class UnreadableSource : IStartupSource
    {
        public StartupSource Kind => StartupSource.ScheduledTask;

        /// <summary>
        /// Always throws, standing in for a source the process cannot read.
        /// </summary>
        public IReadOnlyList<StartupItem> Enumerate() => throw new UnauthorizedAccessException("拒绝访问");

        public StartupDisableOutcome Disable(StartupItem item) => StartupDisableOutcome.Fail("不支持");

        public bool Enable(StartupItem item, StartupBackupRecord? backup, out string? error)
        {
            error = "不支持";
            return false;
        }
    }

    [Fact]
    public void Refresh_SkipsAnUnreadableSource_AndEnableFailsWhenTheMovedFileIsGone()
    {
        using var temp = new TempFolder();
        temp.WriteFile("Startup/tool.lnk", 5);
        var source = new FolderStartupSource(temp.Logger, temp.Combine("StartupBackup"),
            new[] { new StartupFolderLocation(temp.Combine("Startup"), false, StartupRiskLevel.Low) });
        var store = new JsonStartupBackupStore(temp.Combine("startup-backup.json"));
        var service = new StartupService(new IStartupSource[] { new UnreadableSource(), source }, store, temp.Logger);

        // The throwing source is skipped, leaving only the folder item.
        var item = Assert.Single(service.Refresh());
        Assert.True(service.Disable(item.Id, out _));
        // Deleting the backup folder removes the file that Disable moved aside.
        Directory.Delete(temp.Combine("StartupBackup"), recursive: true);

        // Enable fails, the backup record stays, and the item is still reported as disabled.
        Assert.False(service.Enable(item.Id, out var error));
        Assert.Equal("备份文件已丢失，无法恢复", error);
        Assert.Single(store.Load());
        Assert.True(Assert.Single(service.Refresh()).IsDisabled);
    }
}
