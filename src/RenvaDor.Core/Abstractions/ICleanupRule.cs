using RenvaDor.Core.Models.Cleanup;

namespace RenvaDor.Core.Abstractions;

/// <summary>一类垃圾文件的扫描规则，只在 <see cref="AllowedRoots"/> 之内工作。</summary>
public interface ICleanupRule
{
    CleanupCategory Category { get; }

    /// <summary>本规则允许清理的绝对根目录。</summary>
    IReadOnlyList<string> AllowedRoots { get; }

    /// <summary>
    /// Every returned file must lie under AllowedRoots. With no token given, the scan can't be
    /// canceled.
    /// </summary>
    CleanupScanResult Scan(CancellationToken cancellationToken = default);
}
