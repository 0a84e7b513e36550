/*
 * Receives the five page view models through the constructor and maps the selected AppSection to
 * the page shown and its title and subtitle. Setting Section runs the generated OnSectionChanged
 * hook, which calls ApplySection. Version and permission texts are worked out once when the object
 * is built.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenvaDor.App.ViewModels;

/// <summary>主窗口 ViewModel：导航与页面切换。</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>构造函数。</summary>
    /// <param name="dashboard">系统概览 ViewModel。</param>
    /// <param name="cleanup">垃圾清理 ViewModel。</param>
    /// <param name="startup">启动项管理 ViewModel。</param>
    /// <param name="oneClick">一键优化 ViewModel。</param>
    /// <param name="uninstall">软件卸载 ViewModel。</param>
    public MainViewModel(
        DashboardViewModel dashboard,
        CleanupViewModel cleanup,
        StartupViewModel startup,
        OneClickViewModel oneClick,
        UninstallViewModel uninstall)
    {
        Dashboard = dashboard;
        Cleanup = cleanup;
        Startup = startup;
        OneClick = oneClick;
        Uninstall = uninstall;

        VersionText = $"v{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0"}";
        PermissionText = IsElevated() ? "管理员权限" : "标准权限";
        // The field's initial value never passes through the Section setter, so without this call
        // CurrentPage would stay null until the first navigation.
        ApplySection(Section);
    }

    /// <summary>系统概览。</summary>
    public DashboardViewModel Dashboard { get; }

    /// <summary>垃圾清理。</summary>
    public CleanupViewModel Cleanup { get; }

    /// <summary>启动项管理。</summary>
    public StartupViewModel Startup { get; }

    /// <summary>一键优化。</summary>
    public OneClickViewModel OneClick { get; }

    /// <summary>软件卸载。</summary>
    public UninstallViewModel Uninstall { get; }

    /// <summary>版本号显示文本（由程序集版本自动得到，如 v0.1.0）。</summary>
    public string VersionText { get; }

    /// <summary>权限标识显示文本（管理员权限 / 标准权限）。</summary>
    public string PermissionText { get; }

    /// <summary>当前显示的页面。</summary>
    [ObservableProperty]
    private object? _currentPage;

    /// <summary>当前导航分区。</summary>
    [ObservableProperty]
    private AppSection _section;

    /// <summary>当前页面标题。</summary>
    [ObservableProperty]
    private string _currentPageTitle = string.Empty;

    /// <summary>当前页面副标题。</summary>
    [ObservableProperty]
    private string _currentPageSubtitle = string.Empty;

    /// <summary>分区切换时联动页面。</summary>
    /// <param name="value">新分区。</param>
    partial void OnSectionChanged(AppSection value) => ApplySection(value);

    private void ApplySection(AppSection section)
    {
        // Any value without its own case falls to the default branch, so an unlisted section shows
        // the dashboard page.
        switch (section)
        {
            case AppSection.Cleanup:
                CurrentPage = Cleanup;
                CurrentPageTitle = "垃圾清理";
                CurrentPageSubtitle = "先扫描、再确认、后清理";
                break;
            case AppSection.Startup:
                CurrentPage = Startup;
                CurrentPageTitle = "启动项管理";
                CurrentPageSubtitle = "管理开机自动运行的程序，禁用可随时恢复";
                break;
            case AppSection.OneClick:
                CurrentPage = OneClick;
                CurrentPageTitle = "一键优化";
                CurrentPageSubtitle = "安全清理 + 启动项体检，一个按钮完成日常维护";
                break;
            case AppSection.Uninstall:
                CurrentPage = Uninstall;
                CurrentPageTitle = "软件卸载";
                CurrentPageSubtitle = "查看已安装软件，调起官方卸载程序安全卸载";
                break;
            default:
                CurrentPage = Dashboard;
                CurrentPageTitle = "系统概览";
                CurrentPageSubtitle = "实时监控本机负载、存储与运行状态";
                break;
        }
    }

    /// <summary>
    /// Checks whether the current Windows identity belongs to the built-in Administrators role.
    /// </summary>
    private static bool IsElevated()
    {
        try
        {
            // The identity holds a token handle, so it is disposed as soon as the check finishes.
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch (Exception)
        {
            // A failure while reading the identity is shown as standard permission and does not
            // stop construction.
            return false;
        }
    }
}
