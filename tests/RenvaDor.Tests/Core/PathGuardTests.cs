/*
 * Tests PathGuard.IsSafe, which accepts a path only when it lies strictly below an allowed root
 * and outside protected system folders. A refusal returns a fixed reason string, and an accepted
 * path returns an empty reason.
 */
using RenvaDor.Core.Services;

namespace RenvaDor.Tests.Core;

public sealed class PathGuardTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "renvador-guard", "Temp");

    [Fact]
    public void IsSafe_AllowsOnlyFilesBelowAnAllowedRoot()
    {
        // A blank entry among the roots does not stop the real root from matching.
        var guard = new PathGuard(new[] { Root, " " });

        Assert.True(guard.IsSafe(Path.Combine(Root, "sub", "a.tmp"), out var reason));
        Assert.Equal(string.Empty, reason);

        AssertRefused(guard, "", "路径为空");
        AssertRefused(guard, Path.Combine(Root, "*.tmp"), "路径包含通配符");
        // The root itself, written with a trailing separator, is refused even though it is inside
        // the allowed range.
        AssertRefused(guard, Root + Path.DirectorySeparatorChar, "不能删除清理根目录本身");
        // "Temp2" shares the text prefix "Temp" but is a sibling folder, so the match must end on
        // a directory boundary.
        AssertRefused(guard, Root + "2" + Path.DirectorySeparatorChar + "a.tmp", "不在允许清理的目录范围内");
        // The ".." segment climbs out of the root, so the path is judged after resolving it rather
        // than by its raw prefix.
        AssertRefused(guard, Path.Combine(Root, "..", "a.tmp"), "不在允许清理的目录范围内");
    }

    [Fact]
    public void IsSafe_RefusesProtectedSystemFolders()
    {
        // 保护片段用 Windows 分隔符书写；在 Linux 上反斜杠是文件名的一部分，照样能命中该规则。
        var guard = new PathGuard(new[] { Root });

        AssertRefused(guard, Path.Combine(Root, @"x\Windows\System32\drivers.sys"), "命中系统保护目录（windows\\system32）");
        AssertRefused(guard, Path.Combine(Root, @"x\Desktop\note.txt"), "命中系统保护目录（desktop）");
    }

    private static void AssertRefused(PathGuard guard, string path, string expectedReason)
    {
        Assert.False(guard.IsSafe(path, out var reason));
        Assert.Equal(expectedReason, reason);
    }
}
