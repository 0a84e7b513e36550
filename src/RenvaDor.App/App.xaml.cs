using System.IO;
using System.Windows;
using RenvaDor.App.Services;
using RenvaDor.App.ViewModels;
using RenvaDor.Core.Services;
using RenvaDor.Platform;
using RenvaDor.Platform.Cleanup;
using RenvaDor.Platform.Logging;
using RenvaDor.Platform.Optimization;
using RenvaDor.Platform.Storage;
using RenvaDor.Platform.SystemInfo;
using RenvaDor.Platform.Uninstall;

namespace RenvaDor.App;

/// <summary>程序入口：用 new 创建全部服务与 ViewModel，交给主窗口。</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // 程序数据：日志、启动项备份清单、清理历史、被禁用的启动文件夹项。
        var dataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvaDor");
        // The logger is built first because every catalog and service below takes it.
        // dataDirectory is the root for all files this program saves.
        var logger = new FileAppLogger(Path.Combine(dataDirectory, "RenvaDor.log"));
        logger.Info("RenvaDor 启动");

        // One cleanupService and one startupService are shared by their pages and by the one-click
        // optimizer, so both paths use the same rules and backup store.
        var cleanupService = new CleanupService(CleanupRuleCatalog.CreateAll(logger), new FileDisposer(), logger);
        var startupService = new StartupService(
            StartupSourceCatalog.CreateAll(logger, Path.Combine(dataDirectory, "StartupBackup")),
            new JsonStartupBackupStore(Path.Combine(dataDirectory, "startup-backup.json")),
            logger);
        var oneClickOptimizer = new OneClickOptimizer(
            cleanupService, startupService, new MemoryReleaser(), new DnsCacheService(), logger);
        var dialogService = new DialogService();

        var dashboard = new DashboardViewModel(new SystemInfoService(logger), new HealthScoreCalculator(), logger);
        var main = new MainViewModel(
            dashboard,
            new CleanupViewModel(
                cleanupService,
                new RecycleBinService(),
                new JsonCleanupHistoryStore(Path.Combine(dataDirectory, "cleanup-history.json")),
                dialogService,
                logger),
            new StartupViewModel(startupService, dialogService, logger),
            new OneClickViewModel(oneClickOptimizer, dialogService, logger),
            new UninstallViewModel(new UninstallService(logger), dialogService, logger));

        var window = new MainWindow { DataContext = main };
        // The dashboard timer starts only once the window has loaded, and Closed unhooks it again,
        // so no refresh runs after the window is gone.
        window.Loaded += (_, _) => dashboard.Start();
        window.Closed += (_, _) => dashboard.Stop();
        MainWindow = window;
        window.Show();
    }
}
