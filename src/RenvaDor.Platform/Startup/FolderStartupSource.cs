/*
 * Finds programs that Windows starts from startup folders at logon, and turns them off or back on
 * by moving files instead of deleting them. Enumerate lists every file directly inside each
 * configured folder and puts the full path into the item Id. Disable reads that path back from the
 * Id, moves the file into the backup directory and returns a record whose RestorePayload holds
 * both paths. Enable reads that payload and moves the file back. This means Enable needs the
 * record produced by Disable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.Startup;

namespace RenvaDor.Platform.Startup
{
    /// <summary>启动文件夹（<c>shell:Startup</c> / <c>shell:Common Startup</c>）启动项枚举与禁用。</summary>
    /// <remarks>
    /// 禁用即把所选项移动到备份文件夹，Windows 下次登录时不会执行；恢复则移回原路径。
    /// 本提供程序从不删除任何文件，操作可逆。
    /// </remarks>
    public sealed class FolderStartupSource : IStartupSource
    {
        /// <summary>
        /// Disable and Enable remove exactly this many leading characters from an Id to get the
        /// file path back, so every Id must start with this prefix.
        /// </summary>
        private const string IdPrefix = "Folder:";

        /// <summary>
        /// Locations are read in list order. Each location's Risk and RequiresAdministrator are
        /// copied onto every item found in it.
        /// </summary>
        private readonly IReadOnlyList<StartupFolderLocation> _locations;
        private readonly string _backupDirectory;
        private readonly IAppLogger _logger;

        /// <param name="logger">日志记录器。</param>
        /// <param name="backupDirectory">禁用时用于存放被移走的启动文件夹项的文件夹。</param>
        /// <param name="locations">枚举来源；为 <see langword="null"/> 时采用当前用户与所有用户的启动文件夹。</param>
        public FolderStartupSource(
            IAppLogger logger,
            string backupDirectory,
            IReadOnlyList<StartupFolderLocation> locations = null)
        {
            _logger = logger;
            _backupDirectory = backupDirectory;
            // A null list selects the current-user and all-users startup folders from
            // CreateDefaultLocations.
            _locations = locations ?? CreateDefaultLocations();
        }

        /// <inheritdoc />
        public StartupSource Kind => StartupSource.Folder;

        /// <inheritdoc />
        public IReadOnlyList<StartupItem> Enumerate()
        {
            List<StartupItem> items = new List<StartupItem>();

            foreach (StartupFolderLocation location in _locations)
            {
                try
                {
                    if (!Directory.Exists(location.Path))
                    {
                        continue;
                    }

                    // With no search pattern this returns only files placed directly in the
                    // folder, not files in subfolders. Every file becomes an item, whether or not
                    // it is a shortcut.
                    foreach (string filePath in Directory.EnumerateFiles(location.Path))
                    {
                        // Name drops only the last extension, so "Foo.lnk" becomes "Foo". Command
                        // and Location carry raw paths.
                        items.Add(new StartupItem
                        {
                            Id = IdPrefix + filePath,
                            Source = StartupSource.Folder,
                            Name = Path.GetFileNameWithoutExtension(filePath),
                            Command = filePath,
                            Publisher = ResolvePublisher(filePath),
                            Location = location.Path,
                            Risk = location.Risk,
                            RequiresAdministrator = location.RequiresAdministrator,
                        });
                    }
                }
                catch (Exception ex)
                {
                    // A failure in one folder is logged and the loop moves on. Items already
                    // added, including any from this folder before the error, stay in the result.
                    _logger.Warn($"枚举启动文件夹失败（{location.Path}）：{ex.Message}");
                }
            }

            return items;
        }

        /// <inheritdoc />
        public StartupDisableOutcome Disable(StartupItem item)
        {
            try
            {
                string originalPath = item.Id.Substring(IdPrefix.Length);
                // A file that is already gone fails here, before the backup folder is created or
                // touched.
                if (!File.Exists(originalPath))
                {
                    return StartupDisableOutcome.Fail("启动项文件已不存在");
                }

                // CreateDirectory does nothing when the folder already exists, so calling it on
                // every disable is harmless.
                Directory.CreateDirectory(_backupDirectory);
                string backupFile = Path.Combine(_backupDirectory, BuildBackupFileName(originalPath));

                // File.Move 在 Windows 上是重命名操作；目标已存在时第三个参数才允许覆盖。
                File.Move(originalPath, backupFile, true);

                // The payload has the form "original|backup". Windows file names cannot contain
                // '|', so Enable can split at the first separator.
                StartupBackupRecord backup = new StartupBackupRecord
                {
                    Item = item,
                    RestorePayload = originalPath + "|" + backupFile,
                    DisabledAt = DateTime.Now,
                };
                return StartupDisableOutcome.Ok(backup);
            }
            catch (UnauthorizedAccessException)
            {
                // Permission failures get a message telling the user to run as administrator. Any
                // other exception passes its own message through.
                return StartupDisableOutcome.Fail("没有移动该文件的权限，请以管理员身份运行后重试");
            }
            catch (Exception ex)
            {
                return StartupDisableOutcome.Fail(ex.Message);
            }
        }

        /// <inheritdoc />
        public bool Enable(StartupItem item, StartupBackupRecord backup, out string error)
        {
            // On success error stays null. Every failure path sets it before returning false.
            error = null;
            try
            {
                // 负载记录了原始路径与备份路径，因此优先使用。
                string payload = backup?.RestorePayload ?? (item.Id.Substring(IdPrefix.Length) + "|");
                string[] parts = payload.Split('|', 2);
                // When no backup record is passed, the fallback payload is "path|" with an empty
                // second part. That fails this check, so a restore cannot happen without the
                // record from Disable.
                if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
                {
                    error = "备份数据不完整";
                    return false;
                }

                if (!File.Exists(parts[1]))
                {
                    error = "备份文件已丢失，无法恢复";
                    return false;
                }

                // 备份后原始目录可能已不存在；先建目录再写回，避免抛 DirectoryNotFoundException。
                string parent = Path.GetDirectoryName(parts[0]);
                // GetDirectoryName returns null for a root path and empty for a bare file name.
                // Either case ends here instead of in CreateDirectory.
                if (string.IsNullOrEmpty(parent))
                {
                    error = "原始目录无效";
                    return false;
                }

                Directory.CreateDirectory(parent);
                // Overwrite is on, so a file recreated at the original path since the disable is
                // replaced by the backed-up one.
                File.Move(parts[1], parts[0], true);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                error = "没有移动该文件的权限，请以管理员身份运行后重试";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private static IReadOnlyList<StartupFolderLocation> CreateDefaultLocations()
        {
            return new[]
            {
                new StartupFolderLocation(Environment.GetFolderPath(Environment.SpecialFolder.Startup), false, StartupRiskLevel.Low),
                new StartupFolderLocation(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), true, StartupRiskLevel.Medium),
            };
        }

        /// <summary>
        /// 备份文件名保留原文件名，再追加原路径的哈希以保证唯一：
        /// 不同启动文件夹下的同名文件不会在备份区相互覆盖。
        /// </summary>
        private static string BuildBackupFileName(string originalPath)
        {
            // The first eight hex characters of the MD5 of the UTF-8 path are used. For example,
            // ...\Startup\Foo.lnk becomes Foo_ plus eight hex characters plus .lnk. The same path
            // always gives the same name, so disabling it again overwrites its earlier backup.
            string hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(originalPath))).Substring(0, 8);
            string extension = Path.GetExtension(originalPath);
            return Path.GetFileNameWithoutExtension(originalPath) + "_" + hash + extension;
        }

        /// <summary>
        /// 尽力读取文件的发布者：可执行文件取版本资源中的公司名。
        /// 快捷方式（<c>.lnk</c>）不读取，返回 <see langword="null"/>。
        /// </summary>
        private static string ResolvePublisher(string filePath)
        {
            try
            {
                // FileVersionInfo 无法读取不存在的文件，直接返回 null
                if (!File.Exists(filePath))
                {
                    return null;
                }

                if (".lnk".Equals(Path.GetExtension(filePath), StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // CompanyName that is blank or whitespace is reported as null. Any other value is
                // trimmed.
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(filePath);
                return string.IsNullOrWhiteSpace(info.CompanyName) ? null : info.CompanyName.Trim();
            }
            catch (Exception)
            {
                // Any error while reading version data gives null, so one unreadable file never
                // stops enumeration.
                return null;
            }
        }
    }
}
