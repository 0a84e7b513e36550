using RenvaDor.Core.Models.Cleanup;

namespace RenvaDor.Core.Abstractions;

/// <summary>垃圾清理：先扫描出预览，再只清理用户选中的类别。</summary>
public interface ICleanupService
{
    Task<IReadOnlyList<CleanupScanResult>> ScanAllAsync(
        IProgress<CleanupProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes scan results as input, so a scan has to come before cleaning.
    /// </summary>
    Task<CleanupResult> CleanAsync(
        IReadOnlyList<CleanupScanResult> selections,
        DeleteMode mode,
        IProgress<CleanupProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
