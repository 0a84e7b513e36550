using RenvaDor.Core.Models.Startup;

namespace RenvaDor.Platform.Startup
{
    /// <summary>一个启动文件夹位置，以及操作它是否需要管理员权限与其风险等级。</summary>
    public sealed record StartupFolderLocation(
        string Path,
        bool RequiresAdministrator,
        StartupRiskLevel Risk);
}
