/*
 * Builds the fixed set of startup sources, one for each kind. The folder source gets the backup
 * directory and the others get only the logger.
 */
using System.Collections.Generic;
using RenvaDor.Core.Abstractions;
using RenvaDor.Platform.Startup;

namespace RenvaDor.Platform
{
    /// <summary>启动项提供程序目录，集中创建全部实现。</summary>
    public static class StartupSourceCatalog
    {
        /// <summary>创建全部启动项来源：注册表、启动文件夹、任务计划程序、Windows 服务。</summary>
        public static IReadOnlyList<IStartupSource> CreateAll(
            IAppLogger logger,
            string folderBackupDirectory)
        {
            // Callers receive the sources in this array order.
            return new IStartupSource[]
            {
                new RegistryStartupSource(logger),
                new FolderStartupSource(logger, folderBackupDirectory),
                new TaskStartupSource(logger),
                new ServiceStartupSource(logger),
            };
        }
    }
}
