using Microsoft.Win32;

namespace RenvaDor.Platform.Uninstall
{
    /// <summary>卸载项所在的一个注册表位置，例如 <c>HKLM 64 位视图</c> 下的 <c>Uninstall</c> 分支。</summary>
    public sealed record UninstallRegistryLocation(
        RegistryHive Hive,
        RegistryView View,
        string SubKey,
        string ViewName);
}
