/*
 * Lists candidate files for one cleanup category by walking the directories returned by a root
 * provider with an explicit stack, recording each file's path and size. Scan sums the sizes and
 * counts unreadable files and directories as skipped. It stops at a file cap or on cancellation,
 * and returns the totals with the elapsed time. AllowedRoots is only stored and exposed here; the
 * walk itself uses the provider's roots.
 */
using System.Diagnostics;
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.Cleanup;

namespace RenvaDor.Platform.Cleanup;

/// <summary>
/// An <see cref="ICleanupRule"/> backed by a set of absolute root directories. The roots are
/// supplied once at construction and stored as <see cref="AllowedRoots"/>; scanning walks the
/// directories returned by the root provider.
/// </summary>
public sealed class DirectoryCleanupRule : ICleanupRule
{
    /// <summary>
    /// This is the default cap on listed files per scan, and reaching it sets IsTruncated.
    /// </summary>
    private const int DefaultMaxFiles = 60000;

    private readonly IAppLogger _logger;
    /// <summary>
    /// The provider is called afresh on each Scan, so it may return different directories each
    /// time.
    /// </summary>
    private readonly Func<IEnumerable<string>> _rootProvider;
    private readonly bool _recursive;
    private readonly Func<string, bool>? _fileFilter;
    private readonly int _maxFiles;

    public DirectoryCleanupRule(CleanupCategory category, IReadOnlyList<string> allowedRoots,
        Func<IEnumerable<string>> rootProvider, IAppLogger logger, bool recursive = true,
        Func<string, bool>? fileFilter = null, int maxFiles = DefaultMaxFiles)
    {
        Category = category;
        AllowedRoots = allowedRoots;
        _rootProvider = rootProvider;
        _logger = logger;
        _recursive = recursive;
        _fileFilter = fileFilter;
        _maxFiles = maxFiles;
    }

    public CleanupCategory Category { get; }

    /// <summary>Absolute directories this rule is confined to.</summary>
    public IReadOnlyList<string> AllowedRoots { get; }

    /// <summary>
    /// Cancellation is checked before each root and before each directory, not inside a directory's
    /// file loop. A cancelled scan returns the partial list without throwing and without setting
    /// IsTruncated.
    /// </summary>
    public CleanupScanResult Scan(CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var files = new List<CleanupFileEntry>();
        int skipped = 0;
        bool truncated = false;
        long total = 0;

        foreach (string root in _rootProvider())
        {
            if (cancellationToken.IsCancellationRequested || truncated)
            {
                break;
            }

            // Blank or missing roots are passed over and do not count as skipped.
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                continue;
            }

            // The walk is depth-first: the last subdirectory pushed is read next, and deep trees
            // grow this stack rather than the call stack.
            var pending = new Stack<string>();
            pending.Push(root);

            while (pending.Count > 0 && !truncated)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                string current = pending.Pop();

                try
                {
                    // Files are listed before subdirectories are queued. If enumeration fails
                    // midway, the files already added stay in the result and the directory counts
                    // once as skipped.
                    foreach (string filePath in Directory.EnumerateFiles(current))
                    {
                        if (_fileFilter is not null && !_fileFilter(filePath))
                        {
                            continue;
                        }

                        long size;
                        try
                        {
                            // A file that vanishes or cannot be read between listing and this call
                            // counts as skipped instead of aborting the rest of the directory.
                            size = new FileInfo(filePath).Length;
                        }
                        catch (Exception)
                        {
                            skipped++;
                            continue;
                        }

                        files.Add(new CleanupFileEntry { Path = filePath, SizeBytes = size });
                        total += size;

                        // The walk stops at exactly _maxFiles entries. With the default, the
                        // 60000th file sets truncated, this loop breaks, and the checks above end
                        // the walk of this root and every later one.
                        if (files.Count >= _maxFiles)
                        {
                            truncated = true;
                            break;
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    skipped++;
                }
                catch (IOException)
                {
                    skipped++;
                }
                catch (Exception exception)
                {
                    // Only exception types other than access and I/O errors are logged; those two
                    // are counted silently.
                    _logger.Warn($"扫描目录 {current} 失败：{exception.Message}");
                    skipped++;
                }

                // Non-recursive rules read only each root's own files. Truncation also skips
                // queuing subdirectories that would never be read.
                if (!_recursive || truncated)
                {
                    continue;
                }

                try
                {
                    foreach (string dir in Directory.EnumerateDirectories(current))
                    {
                        // Never walk into a symbolic link, junction, or mount point.
                        try
                        {
                            if ((new DirectoryInfo(dir).Attributes & FileAttributes.ReparsePoint) != 0)
                            {
                                continue;
                            }

                            pending.Push(dir);
                        }
                        catch (Exception)
                        {
                            // A failure reading one subdirectory's attributes skips only that
                            // subdirectory, and its siblings are still queued.
                            skipped++;
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Here only access and I/O errors are caught. Such a failure adds one more
                    // skip, so a single directory can count twice: once for its files and once for
                    // its subdirectories.
                    skipped++;
                }
                catch (IOException)
                {
                    skipped++;
                }
            }
        }

        stopwatch.Stop();
        // TotalBytes is the sum of the sizes in Files, which holds at most _maxFiles entries.
        return new CleanupScanResult
        {
            Category = Category,
            Files = files,
            TotalBytes = total,
            SkippedCount = skipped,
            IsTruncated = truncated,
            Duration = stopwatch.Elapsed
        };
    }
}
