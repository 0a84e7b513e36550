/*
 * Tests DirectoryCleanupRule's filtering, depth and file limits, CleanupService's handling of a
 * throwing rule and of a cancelled clean, and JsonCleanupHistoryStore's appending.
 */
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.Cleanup;
using RenvaDor.Core.Services;
using RenvaDor.Platform.Cleanup;
using RenvaDor.Platform.Storage;

namespace RenvaDor.Tests.Platform;

public sealed class CleanupRuleTests
{
    private sealed class BrokenRule : ICleanupRule
    {
        public CleanupCategory Category { get; } = new() { Name = "坏规则" };

        public IReadOnlyList<string> AllowedRoots { get; } = Array.Empty<string>();

        /// <summary>
        /// Every scan throws, standing in for an unreadable disk.
        /// </summary>
        public CleanupScanResult Scan(CancellationToken cancellationToken = default) => throw new IOException("磁盘不可读");
    }

    [Fact]
    public void Scan_HonoursFilterDepthAndFileLimit()
    {
        using var temp = new TempFolder();
        var root = temp.Combine("Explorer");
        temp.WriteFile("Explorer/thumbcache_32.db", 10);
        temp.WriteFile("Explorer/other.db", 10);
        temp.WriteFile("Explorer/sub/thumbcache_96.db", 10);
        var category = new CleanupCategory { Name = "缩略图" };

        // A non-recursive scan skips the "sub" folder, the name filter drops other.db, and the
        // missing second root is skipped without error.
        var shallow = new DirectoryCleanupRule(category, new[] { root }, () => new[] { root, temp.Combine("missing") },
            temp.Logger, recursive: false, fileFilter: path => Path.GetFileName(path).StartsWith("thumbcache_"));
        var scan = shallow.Scan();
        Assert.Equal(Path.Combine(root, "thumbcache_32.db"), Assert.Single(scan.Files).Path);
        Assert.False(scan.IsTruncated);

        // With three files present and maxFiles set to 2, the scan stops at two and flags the
        // result as truncated.
        var limited = new DirectoryCleanupRule(category, new[] { root }, () => new[] { root }, temp.Logger, maxFiles: 2);
        var truncated = limited.Scan();
        Assert.Equal(2, truncated.Files.Count);
        Assert.True(truncated.IsTruncated);
    }

    [Fact]
    public async Task CleanupService_KeepsGoingPastABrokenRuleAndStopsOnCancel()
    {
        using var temp = new TempFolder();
        var file = temp.WriteFile("junk/a.tmp", 10);
        var root = temp.Combine("junk");
        var rule = new DirectoryCleanupRule(new CleanupCategory { Name = "临时文件" }, new[] { root }, () => new[] { root }, temp.Logger);
        var service = new CleanupService(new ICleanupRule[] { new BrokenRule(), rule }, new FileDisposer(), temp.Logger);

        // The broken rule still produces an empty result in its own position, and its error goes
        // to the log file.
        var scans = await service.ScanAllAsync();
        Assert.Equal(new[] { false, true }, scans.Select(scan => scan.HasFiles));
        Assert.Equal("坏规则", scans[0].Category.Name);
        Assert.Contains("扫描[坏规则]失败：磁盘不可读", File.ReadAllText(temp.Combine("RenvaDor.log")));

        // An already-cancelled token stops the clean before anything is deleted.
        var result = await service.CleanAsync(scans, DeleteMode.Permanent, cancellationToken: new CancellationToken(canceled: true));
        Assert.True(result.Canceled);
        Assert.Equal(0, result.DeletedCount);
        Assert.True(File.Exists(file));
    }

    [Fact]
    public void HistoryStore_AppendsEachCleanToTheFile()
    {
        using var temp = new TempFolder();
        var path = temp.Combine("data/cleanup-history.json");
        // The "data" folder does not exist yet, so the first Append has to create it.
        var store = new JsonCleanupHistoryStore(path);

        store.Append(new CleanupHistoryRecord { FreedBytes = 100, CategoryNames = new[] { "用户临时文件" } });
        store.Append(new CleanupHistoryRecord { FreedBytes = 200, Mode = DeleteMode.Permanent });

        var text = File.ReadAllText(path);
        // The ": " spacing matches indented JSON output.
        Assert.Contains("\"FreedBytes\": 100", text);
        Assert.Contains("\"FreedBytes\": 200", text);
        // Both appends end up in one JSON array of two records.
        Assert.Equal(2, System.Text.Json.JsonDocument.Parse(text).RootElement.GetArrayLength());
    }
}
