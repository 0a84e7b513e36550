/*
 * Runs OneClickOptimizer over real cleanup and startup services with stub memory, DNS and disposer
 * parts. It checks that only default-selected categories are cleaned, that files go to the recycle
 * bin, that memory and DNS results pass through, and that startup items are suggested rather than
 * disabled.
 */
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.Cleanup;
using RenvaDor.Core.Models.OneClick;
using RenvaDor.Core.Models.Startup;
using RenvaDor.Core.Services;
using RenvaDor.Platform.Cleanup;
using RenvaDor.Platform.Startup;
using RenvaDor.Platform.Storage;

namespace RenvaDor.Tests.Jobs;

public sealed class OneClickJobTests
{
    /// <summary>回收站只在 Windows 上有：替身记下删除方式后直接删掉文件。</summary>
    private sealed class RecycleBinDisposer : IFileDisposer
    {
        public List<DeleteMode> Modes { get; } = new();

        public bool TryDelete(string path, DeleteMode mode, out string? error)
        {
            // Records the requested mode so the test can check it, then deletes the file at once
            // whatever the mode.
            Modes.Add(mode);
            File.Delete(path);
            error = null;
            return true;
        }
    }

    private sealed class FixedMemoryReleaser : IMemoryReleaser
    {
        /// <summary>
        /// Always reports 4096 bytes from 3 processes, the values the test expects to see in the
        /// result.
        /// </summary>
        public MemoryReleaseResult Release(CancellationToken cancellationToken = default) =>
            new() { FreedBytes = 4096, ProcessCount = 3 };
    }

    private sealed class FlushedDnsCache : IDnsCacheService
    {
        public bool Flush() => true;
    }

    [Fact]
    public async Task Run_CleansDefaultCategoriesIntoTheRecycleBinAndSuggestsStartupItems()
    {
        using var temp = new TempFolder();
        // The two default-category files add up to 300 + 200 = 500 bytes freed.
        temp.WriteFile("temp/a.tmp", 300);
        temp.WriteFile("temp/b.tmp", 200);
        // The browser category is not selected by default, so this file must survive.
        var optional = temp.WriteFile("browser/cache.bin", 1000);
        temp.WriteFile("UserStartup/helper.lnk", 1);
        temp.WriteFile("CommonStartup/agent.lnk", 1);

        var disposer = new RecycleBinDisposer();
        var cleanup = new CleanupService(new[]
        {
            Rule(temp, "temp", new CleanupCategory { Name = "用户临时文件", SelectedByDefault = true }),
            Rule(temp, "browser", new CleanupCategory { Name = "浏览器缓存", SelectedByDefault = false })
        }, disposer, temp.Logger);
        // The common startup folder is rated medium risk and the user folder low risk. This
        // ordering drives which suggestion comes first.
        var folders = new FolderStartupSource(temp.Logger, temp.Combine("StartupBackup"), new[]
        {
            new StartupFolderLocation(temp.Combine("CommonStartup"), true, StartupRiskLevel.Medium),
            new StartupFolderLocation(temp.Combine("UserStartup"), false, StartupRiskLevel.Low)
        });
        var startup = new StartupService(new IStartupSource[] { folders },
            new JsonStartupBackupStore(temp.Combine("startup-backup.json")), temp.Logger);
        var optimizer = new OneClickOptimizer(cleanup, startup, new FixedMemoryReleaser(), new FlushedDnsCache(), temp.Logger);

        var result = await optimizer.RunAsync();

        Assert.Equal((500L, 2, 0), (result.FreedBytes, result.DeletedCount, result.SkippedCount));
        Assert.Equal(new[] { "用户临时文件" }, result.CategoryNames);
        Assert.All(disposer.Modes, mode => Assert.Equal(DeleteMode.RecycleBin, mode));
        Assert.True(File.Exists(optional));
        Assert.Equal((4096L, 3, true), (result.MemoryFreedBytes, result.MemoryProcessCount, result.DnsFlushed));
        // Two startup items are found and none are disabled, because the one-click run only
        // suggests them.
        Assert.Equal((2, 0), (result.StartupTotalCount, result.StartupDisabledCount));
        // 最适合禁用的排在前面
        Assert.Equal(new[] { "helper", "agent" }, result.Suggestions.Select(suggestion => suggestion.Name));
        // The first suggestion is the low-risk item from the user startup folder.
        Assert.Equal("可安全禁用", result.Suggestions[0].RiskText);
        Assert.False(result.Canceled);
    }

    /// <summary>
    /// Builds a rule whose allowed root and scanned root are the same folder under the temp
    /// directory.
    /// </summary>
    private static DirectoryCleanupRule Rule(TempFolder temp, string folder, CleanupCategory category)
    {
        var root = temp.Combine(folder);
        return new DirectoryCleanupRule(category, new[] { root }, () => new[] { root }, temp.Logger);
    }
}
