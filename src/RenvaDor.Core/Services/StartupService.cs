/*
 * Coordinates startup-item sources with a backup store. Refresh enumerates every source, keeps the
 * first item for each case-insensitive Id, adds backed-up items that are no longer listed as
 * disabled, and sorts by source and then by name. Disable and Enable re-run Refresh to find their
 * target and hand it to the source whose Kind matches. On success they rewrite the backup list.
 * Failures to read or save backups are logged and do not change the returned outcome.
 */
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.Startup;

namespace RenvaDor.Core.Services;

/// <summary>
/// 开机自启项服务：编排多个启动项来源（计划任务、注册表启动项），负责禁用/重新启用与回滚备份。
/// </summary>
public sealed class StartupService : IStartupService
{
    /// <summary>
    /// Order matters: when two sources yield the same Id, the item from the earlier source wins.
    /// </summary>
    private readonly IReadOnlyList<IStartupSource> _sources;
    private readonly IStartupBackupStore _backupStore;
    private readonly IAppLogger _logger;

    public StartupService(
        IReadOnlyList<IStartupSource> sources,
        IStartupBackupStore backupStore,
        IAppLogger logger)
    {
        _sources = sources;
        _backupStore = backupStore;
        _logger = logger;
    }

    public IReadOnlyList<StartupItem> Refresh()
    {
        var items = new List<StartupItem>();
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A throwing source is logged and skipped so the other sources still list. Items it
        // yielded before the exception stay in the list.
        foreach (var source in _sources)
        {
            try
            {
                foreach (var item in source.Enumerate())
                {
                    if (seenIds.Add(item.Id))
                    {
                        items.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn($"枚举启动项来源失败（{source.Kind}）：{ex.Message}");
            }
        }

        // 备份里有、但当前没有对应条目的，按“已禁用”补回（例如被禁用的注册表项本身已不存在）
        foreach (var backup in SafeLoadBackups())
        {
            // Live items were added first, so a backup appears only when no source reported its
            // Id.
            if (seenIds.Add(backup.Item.Id))
            {
                items.Add(AsDisabled(backup.Item));
            }
        }

        return items.OrderBy(item => (int)item.Source).ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public bool Disable(string itemId, out string? error)
    {
        error = null;

        // Only an item that is currently enabled qualifies, so a backed-up entry shown as disabled
        // fails with the not-found message.
        var item = Refresh().FirstOrDefault(candidate => candidate.Id == itemId && !candidate.IsDisabled);
        if (item == null)
        {
            error = "启动项不存在或已被禁用";
            return false;
        }

        var source = _sources.FirstOrDefault(candidate => candidate.Kind == item.Source);
        if (source == null)
        {
            error = "未找到对应的启动项来源";
            return false;
        }

        var outcome = source.Disable(item);
        if (!outcome.Success)
        {
            error = outcome.Error;
            _logger.Warn($"禁用启动项失败（{item.Name}）：{error}");
            return false;
        }

        // Any earlier record for the same Id is replaced, keeping one record per Id. A save
        // failure is only logged, and the method still returns true. If loading fails, the list
        // starts empty and holds only the new record.
        if (outcome.Backup != null)
        {
            var backups = SafeLoadBackups()
                .Where(record => record.Item.Id != itemId)
                .ToList();
            backups.Add(outcome.Backup);

            try
            {
                _backupStore.Save(backups);
            }
            catch (Exception ex)
            {
                _logger.Warn($"保存启动项备份清单失败：{ex.Message}");
            }
        }

        _logger.Info($"已禁用启动项：{item.Name}（来源：{item.SourceText}）");
        return true;
    }

    public bool Enable(string itemId, out string? error)
    {
        error = null;

        var backups = SafeLoadBackups();
        var backup = backups.FirstOrDefault(candidate => candidate.Item.Id == itemId);

        // Falls back to the backup's item when no source lists the Id, so an entry that exists
        // only in the backup can still be re-enabled. The backup may be null when it is passed to
        // the source.
        var item = Refresh().FirstOrDefault(candidate => candidate.Id == itemId) ?? backup?.Item;
        if (item == null)
        {
            error = "启动项不存在";
            return false;
        }

        var source = _sources.FirstOrDefault(candidate => candidate.Kind == item.Source);
        if (source == null)
        {
            error = "未找到对应的启动项来源";
            return false;
        }

        if (!source.Enable(item, backup, out error))
        {
            _logger.Warn($"启用启动项失败（{item.Name}）：{error}");
            return false;
        }

        // The record is removed only after the source reports success, so a failed enable keeps it
        // for another attempt.
        if (backup != null)
        {
            try
            {
                _backupStore.Save(backups.Where(candidate => candidate.Item.Id != itemId).ToList());
            }
            catch (Exception ex)
            {
                _logger.Warn($"更新启动项备份清单失败：{ex.Message}");
            }
        }

        _logger.Info($"已启用启动项：{item.Name}（来源：{item.SourceText}）");
        return true;
    }

    private IReadOnlyList<StartupBackupRecord> SafeLoadBackups()
    {
        try
        {
            return _backupStore.Load();
        }
        catch (Exception ex)
        {
            _logger.Warn($"读取启动项备份清单失败：{ex.Message}");
            return Array.Empty<StartupBackupRecord>();
        }
    }

    /// <summary>
    /// Builds a copy of the backed-up item marked as disabled, so it can be listed without changing
    /// the stored record.
    /// </summary>
    private static StartupItem AsDisabled(StartupItem item)
    {
        return new StartupItem
        {
            Id = item.Id,
            Source = item.Source,
            Name = item.Name,
            Command = item.Command,
            Publisher = item.Publisher,
            Location = item.Location,
            Detail = item.Detail,
            Risk = item.Risk,
            RequiresAdministrator = item.RequiresAdministrator,
            IsDisabled = true
        };
    }
}
