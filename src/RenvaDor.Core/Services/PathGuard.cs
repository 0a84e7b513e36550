/*
 * Decides whether a concrete path may be deleted by cleanup. The constructor normalizes the
 * allowed roots once. IsSafe then normalizes the candidate the same way and rejects it at the
 * first failed check, with a reason text: empty, wildcard, unparsable, not absolute, no final
 * name, equal to a root, outside every root, or containing a protected fragment. Only a path that
 * passes every check returns true.
 */
namespace RenvaDor.Core.Services;

/// <summary>
/// 清理专用的真实路径安全校验。
/// 候选的 SafeDelete 标记只作为提醒；真正能不能删，由这里按“真实路径”判定。
/// 任何不满足条件的路径都必须返回 false，绝不删除。
/// </summary>
public sealed class PathGuard
{
    // 这些片段任何一条命中（不区分大小写），路径一律视为受保护路径
    private static readonly string[] ProtectedFragments =
    {
        @"\windows\system32",
        @"\windows\syswow64",
        @"\windows\winsxs",
        @"\windows\fonts",
        @"\windows\system",
        @"\windows\servicing",
        @"\windows\assembly",
        @"\windows\boot",
        @"\program files",
        @"\program files (x86)",
        @"\documents",
        @"\desktop",
        @"\pictures",
        @"\videos",
        @"\music",
        @"\favorites",
        @"\onedrive",
        @"\appdata\roaming\microsoft\protect" // DPAPI 密钥
    };

    /// <summary>
    /// Normalized, deduplicated roots. Blank or unparsable entries are dropped, so an empty array
    /// makes every path unsafe.
    /// </summary>
    private readonly string[] _allowedRoots;

    public PathGuard(IEnumerable<string> allowedRoots)
    {
        _allowedRoots = allowedRoots
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Select(TryNormalize)
            .Where(root => root != null)
            .Select(root => root!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public bool IsSafe(string path, out string reason)
    {
        reason = string.Empty;

        if (string.IsNullOrWhiteSpace(path))
        {
            reason = "路径为空";
            return false;
        }

        if (path.Contains('*') || path.Contains('?'))
        {
            reason = "路径包含通配符";
            return false;
        }

        var normalized = TryNormalize(path);
        if (normalized == null)
        {
            reason = "路径无效";
            return false;
        }

        if (!Path.IsPathFullyQualified(normalized))
        {
            reason = "不是绝对路径";
            return false;
        }

        if (string.IsNullOrEmpty(Path.GetFileName(normalized)))
        {
            reason = "不能删除根目录或目录本身";
            return false;
        }

        // 必须落在允许清理的根目录之下，且不能等于根目录本身
        var underAllowedRoot = false;
        foreach (var root in _allowedRoots)
        {
            if (string.Equals(normalized, root, StringComparison.OrdinalIgnoreCase))
            {
                reason = "不能删除清理根目录本身";
                return false;
            }

            // Appending the separator stops C:\Temp2\x from matching the root C:\Temp, and the
            // length test requires at least one character after it. A match against any one root
            // is enough.
            if (normalized.Length > root.Length + 1 &&
                normalized.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                underAllowedRoot = true;
            }
        }

        if (!underAllowedRoot)
        {
            reason = "不在允许清理的目录范围内";
            return false;
        }

        // The fragments are lowercase, so lowering the path once gives a case-insensitive
        // substring test. It runs after the root check and can still reject a path inside an
        // allowed root, such as one containing \documents.
        var lower = normalized.ToLowerInvariant();
        foreach (var fragment in ProtectedFragments)
        {
            if (lower.Contains(fragment, StringComparison.Ordinal))
            {
                reason = $"命中系统保护目录（{fragment.TrimStart('\\')}）";
                return false;
            }
        }

        return true;
    }

    private static string? TryNormalize(string path)
    {
        try
        {
            // Trailing separators are trimmed so C:\Temp\ and C:\Temp compare equal. A drive root
            // such as C:\ becomes C:, which then fails the fully-qualified check. Any exception
            // from GetFullPath maps to null.
            return Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
