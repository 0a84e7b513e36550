/*
 * Runs every cleanup rule's scan one after another on a worker thread, then deletes only the
 * entries the caller passes back from those scan results. The constructor merges every rule's
 * allowed roots into one PathGuard, so any entry must sit under some rule's root, not necessarily
 * its own. Each entry then goes through three gates in order: the guard check, a fresh attribute
 * check in PrepareForDeletion, and finally the disposer. Failures are collected per path instead
 * of thrown, so one bad file does not stop the rest.
 */
using System.Diagnostics;
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.Cleanup;

namespace RenvaDor.Core.Services;

/// <summary>
/// 编排多个 <see cref="ICleanupRule"/> 的扫描与清理。扫描先产出预览，清理只删除用户确认的
/// 条目，每条删除前都经 <see cref="PathGuard"/> 校验。
/// </summary>
public sealed class CleanupService : ICleanupService
{
    private readonly IReadOnlyList<ICleanupRule> _rules;
    private readonly IFileDisposer _disposer;
    private readonly IAppLogger _logger;
    private readonly PathGuard _guard;

    public CleanupService(
        IReadOnlyList<ICleanupRule> rules,
        IFileDisposer disposer,
        IAppLogger logger)
    {
        _rules = rules;
        _disposer = disposer;
        _logger = logger;
        // The guard is built once here, so roots a rule would report later are not picked up.
        _guard = new PathGuard(rules.SelectMany(rule => rule.AllowedRoots));
    }

    public IReadOnlyList<CleanupCategory> Categories => _rules.Select(rule => rule.Category).ToList();

    /// <summary>
    /// The outer Task.Run gets CancellationToken.None so the task always starts; cancellation
    /// instead surfaces as an OperationCanceledException from inside the loop.
    /// </summary>
    public Task<IReadOnlyList<CleanupScanResult>> ScanAllAsync(
        IProgress<CleanupProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            var results = new List<CleanupScanResult>(_rules.Count);
            var total = _rules.Count;
            for (var index = 0; index < total; index++)
            {
                var rule = _rules[index];
                cancellationToken.ThrowIfCancellationRequested();
                // Progress is reported before and after each rule: with 4 rules, rule 2 reports
                // 1/4 on start and 2/4 on finish.
                progress?.Report(new CleanupProgress(index, total, rule.Category.Name));
                try
                {
                    var scan = rule.Scan(cancellationToken);
                    results.Add(scan);
                    _logger.Info($"扫描[{rule.Category.Name}]：{scan.Files.Count} 个文件，{scan.TotalBytes} 字节，跳过 {scan.SkippedCount} 项");
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so cancellation ends the whole scan rather than being logged as a
                    // rule failure.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Warn($"扫描[{rule.Category.Name}]失败：{ex.Message}");
                    // A failed rule still adds an empty result, so the list keeps one entry per
                    // rule in rule order.
                    results.Add(new CleanupScanResult { Category = rule.Category, Duration = TimeSpan.Zero });
                }

                progress?.Report(new CleanupProgress(index + 1, total, rule.Category.Name));
            }

            return (IReadOnlyList<CleanupScanResult>)results;
        }, CancellationToken.None);

    public Task<CleanupResult> CleanAsync(
        IReadOnlyList<CleanupScanResult> selections,
        DeleteMode mode,
        IProgress<CleanupProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => CleanCore(selections, mode, progress, cancellationToken), CancellationToken.None);

    private CleanupResult CleanCore(
        IReadOnlyList<CleanupScanResult> selections,
        DeleteMode mode,
        IProgress<CleanupProgress>? progress,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var failures = new List<CleanupFailure>();
        // Flattening lets progress and cancellation work over single files regardless of category.
        var allEntries = selections.SelectMany(selection => selection.Files).ToList();
        var total = allEntries.Count;
        long freed = 0;
        var deleted = 0;
        var canceled = false;

        for (var index = 0; index < total; index++)
        {
            // Checked before each file; remaining files are neither deleted nor counted as
            // failures, only Canceled is set.
            if (cancellationToken.IsCancellationRequested)
            {
                canceled = true;
                break;
            }

            var entry = allEntries[index];
            // Reports every 25th file plus the last: with 60 files it reports 1, 26, 51 and 60.
            if (index % 25 == 0 || index == total - 1)
            {
                progress?.Report(new CleanupProgress(index + 1, total, entry.Path));
            }

            if (!_guard.IsSafe(entry.Path, out var reason))
            {
                failures.Add(new CleanupFailure { Path = entry.Path, Reason = reason });
                continue;
            }

            // 删除前再核一次：规则扫描与清理之间文件可能已变（被删或换成了符号链接）。
            if (!PrepareForDeletion(entry.Path, failures))
            {
                continue;
            }

            if (_disposer.TryDelete(entry.Path, mode, out var error))
            {
                deleted++;
                // Freed bytes come from the size recorded at scan time, not the file's size at
                // deletion.
                freed += entry.SizeBytes;
            }
            else
            {
                failures.Add(new CleanupFailure { Path = entry.Path, Reason = string.IsNullOrWhiteSpace(error) ? "删除失败" : error });
            }
        }

        stopwatch.Stop();
        _logger.Info($"清理完成（{mode}）：删除 {deleted} 个文件，释放 {freed} 字节，失败 {failures.Count} 项，耗时 {stopwatch.ElapsedMilliseconds} ms");

        return new CleanupResult
        {
            FreedBytes = freed,
            DeletedCount = deleted,
            Failures = failures,
            CategoryNames = selections.Select(selection => selection.Category.Name).ToList(),
            Duration = stopwatch.Elapsed,
            Mode = mode,
            Canceled = canceled
        };
    }

    /// <summary>
    /// 删除前重新检查：目标必须仍是普通文件，且不能是符号链接/联接点（那样就可能指向白名单外）。
    /// </summary>
    private static bool PrepareForDeletion(string path, ICollection<CleanupFailure> failures)
    {
        try
        {
            // Reads the attributes again because the scan results may be stale by the time the
            // user confirms.
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.Directory) != 0)
            {
                failures.Add(new CleanupFailure { Path = path, Reason = "目标是目录，已跳过" });
                return false;
            }

            // A reparse point could lead outside the allowed roots even though its own path passed
            // the guard.
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                failures.Add(new CleanupFailure { Path = path, Reason = "符号链接或联接点，已跳过" });
                return false;
            }

            if ((attributes & FileAttributes.ReadOnly) != 0)
            {
                // Clearing read-only first lets the disposer delete the file; other attribute bits
                // are kept.
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            }

            return true;
        }
        catch (FileNotFoundException)
        {
            // 已经不存在，跳过即可。
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            // A vanished parent directory is treated like a vanished file: skipped with no failure
            // recorded.
            return false;
        }
        catch (Exception ex)
        {
            // Any other error, such as access denied, is recorded with the exception message and
            // the file is left alone.
            failures.Add(new CleanupFailure { Path = path, Reason = ex.Message });
            return false;
        }
    }
}
