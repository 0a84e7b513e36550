/*
 * Runs an end-to-end scan and permanent clean with a real DirectoryCleanupRule, CleanupService and
 * FileDisposer. It checks that only files under the rule's root are deleted, and that a symbolic
 * link and a file injected from outside the root are reported as failures instead of being
 * removed.
 */
using RenvaDor.Core.Models.Cleanup;
using RenvaDor.Core.Services;
using RenvaDor.Platform.Cleanup;

namespace RenvaDor.Tests.Jobs;

public sealed class CleanupJobTests
{
    [Fact]
    public async Task ScanThenCleanPermanently_DeletesTheRuleFilesAndRefusesTheRest()
    {
        using var temp = new TempFolder();
        var root = temp.Combine("junk");
        var first = temp.WriteFile("junk/a.tmp", 100);
        var second = temp.WriteFile("junk/sub/b.log", 250);
        var outside = temp.WriteFile("keep/outside.txt", 10);
        var link = Path.Combine(root, "link.tmp");
        // A symbolic link inside the junk root points at a file outside it. Following the link
        // would delete the kept file.
        File.CreateSymbolicLink(link, outside);

        var category = new CleanupCategory { Id = "test", Name = "测试垃圾" };
        var rule = new DirectoryCleanupRule(category, new[] { root }, () => new[] { root }, temp.Logger);
        var service = new CleanupService(new[] { rule }, new FileDisposer(), temp.Logger);

        var scan = Assert.Single(await service.ScanAllAsync());
        // The scan lists the link as an entry alongside the two real files.
        Assert.Equal(new[] { first, link, second }.Order(), scan.Files.Select(file => file.Path).Order());
        Assert.Equal(100, scan.Files.Single(file => file.Path == first).SizeBytes);
        Assert.Equal(scan.Files.Sum(file => file.SizeBytes), scan.TotalBytes);

        // The selection adds a path outside the root, so the clean step must recheck every path
        // against the allowed roots rather than trust the scan result.
        var selection = new CleanupScanResult
        {
            Category = category,
            Files = scan.Files.Append(new CleanupFileEntry { Path = outside, SizeBytes = 10 }).ToList()
        };
        var result = await service.CleanAsync(new[] { selection }, DeleteMode.Permanent);

        // Only a.tmp (100 bytes) and b.log (250 bytes) count, giving 350 bytes freed.
        Assert.Equal((2, 350L), (result.DeletedCount, result.FreedBytes));
        Assert.False(File.Exists(first) || File.Exists(second));
        Assert.True(File.Exists(outside));
        // The link itself still exists, not only the file it points to.
        Assert.NotNull(File.ResolveLinkTarget(link, returnFinalTarget: false));
        Assert.Equal("符号链接或联接点，已跳过", result.Failures.Single(failure => failure.Path == link).Reason);
        Assert.Equal("不在允许清理的目录范围内", result.Failures.Single(failure => failure.Path == outside).Reason);
        Assert.Equal(new[] { "测试垃圾" }, result.CategoryNames);
    }
}
