/*
 * Runs a startup-folder item through disable and enable with a real FolderStartupSource and a JSON
 * backup store. Disabling moves the file aside and records a backup, and enabling moves it back
 * and removes the record.
 */
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.Startup;
using RenvaDor.Core.Services;
using RenvaDor.Platform.Startup;
using RenvaDor.Platform.Storage;

namespace RenvaDor.Tests.Jobs;

public sealed class StartupJobTests
{
    [Fact]
    public void DisableThenEnable_MovesTheFileAsideAndBackThroughTheBackupList()
    {
        using var temp = new TempFolder();
        var file = temp.WriteFile("Startup/tool.lnk", 5);
        var source = new FolderStartupSource(temp.Logger, temp.Combine("StartupBackup"),
            new[] { new StartupFolderLocation(temp.Combine("Startup"), false, StartupRiskLevel.Low) });
        var store = new JsonStartupBackupStore(temp.Combine("startup-backup.json"));
        var service = new StartupService(new IStartupSource[] { source }, store, temp.Logger);

        var item = Assert.Single(service.Refresh());
        // The item name is the file name without its extension.
        Assert.Equal(("tool", "启动文件夹", false), (item.Name, item.SourceText, item.IsDisabled));

        // Disable removes the file from the startup folder and writes one backup record with the
        // same item id.
        Assert.True(service.Disable(item.Id, out var error), error);
        Assert.False(File.Exists(file));
        Assert.Equal(item.Id, Assert.Single(store.Load()).Item.Id);
        // After disabling, Refresh still lists the item, marked as disabled, using the backup
        // list.
        var disabled = Assert.Single(service.Refresh());
        Assert.True(disabled.IsDisabled);
        Assert.Equal("tool", disabled.Name);

        // Enable puts the file back and empties the backup list.
        Assert.True(service.Enable(item.Id, out error), error);
        Assert.True(File.Exists(file));
        Assert.Empty(store.Load());
        Assert.False(Assert.Single(service.Refresh()).IsDisabled);

        // Item ids are "Folder:" plus the full path. An id with no matching item fails with a
        // fixed message.
        Assert.False(service.Disable("Folder:" + temp.Combine("Startup/missing.lnk"), out error));
        Assert.Equal("启动项不存在或已被禁用", error);
    }
}
