namespace RenvaDor.Core.Services;

/// <summary>
/// 卸载条目图标与标识名的解析工具（纯逻辑、不碰文件系统、不触发 COM/Shell）。
/// 把“脏数据”（带引号、带逗号索引、带 <c>@</c> 前缀的 <c>DisplayIcon</c>；
/// 临时 GUID 占位名的 <c>ProductName</c>）识别并剔除。
/// </summary>
public static class UninstallMetadataResolver
{
    /// <summary>
    /// 从注册表 <c>DisplayIcon</c> 取出可读图标路径，不可用则返回 null。
    /// 处理：可选的 <c>@</c> 资源前缀、外围双引号、尾部逗号索引（<c>"C:\x.exe",3</c>）。
    /// 以花括号 CLSID（<c>{GUID}</c>）开头的值视为 COM 引用、不是文件路径，直接丢弃。
    /// 去掉修饰后若没有文件扩展名也丢弃（剔除 <c>FriendlyAppName</c> 之类）。
    /// </summary>
    public static string? TryResolveIconPath(string? displayIcon)
    {
        if (string.IsNullOrWhiteSpace(displayIcon))
        {
            return null;
        }

        var value = displayIcon.Trim();

        // 资源前缀：@%SystemRoot%\system32\mybrt.dll,-101
        if (value.StartsWith('@'))
        {
            value = value[1..].Trim();
        }

        // 反复剥离外围引号与尾部索引（兼容 "C:\x.exe",0、"C:\x.exe", 3）。
        // 不走环境变量展开、不发起文件系统调用，保证本方法是纯字符串解析。
        for (var pass = 0; pass < 2; pass++)
        {
            // Two passes cover a quoted path followed by an index. For example, "C:\x.exe",3
            // becomes "C:\x.exe" in pass one, then C:\x.exe in pass two.
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
            {
                value = value[1..^1].Trim();
            }

            var comma = value.LastIndexOf(',');
            // Text is needed on both sides of the comma, and only an integer suffix (signed, e.g.
            // -101) is stripped. Other commas in a path stay.
            if (comma > 0 && comma < value.Length - 1 && int.TryParse(value[(comma + 1)..], out _))
            {
                value = value[..comma].Trim();
            }
        }

        if (value.Length == 0 || value[0] == '{')
        {
            return null;
        }

        if (Path.GetExtension(value).Length == 0)
        {
            return null;
        }

        // Environment variables stay unexpanded. For example,
        // @%SystemRoot%\system32\mybrt.dll,-101 returns %SystemRoot%\system32\mybrt.dll.
        return value;
    }

    /// <summary>
    /// 在候选的识别名（先 <c>ProductName</c> 再 <c>FileDescription</c>）中选出第一个有信息量的
    /// （非空且非临时 GUID 占位名）；全都无信息量则返回 null。
    /// </summary>
    public static string? PickIdentifiedName(string? productName, string? fileDescription)
    {
        // ProductName wins over FileDescription. A GUID-style ProductName falls through to
        // FileDescription.
        foreach (var candidate in new[] { productName, fileDescription })
        {
            var trimmed = candidate?.Trim();
            if (!string.IsNullOrWhiteSpace(trimmed) && !UninstallDisplayNameResolver.IsCryptic(trimmed))
            {
                return trimmed;
            }
        }

        return null;
    }
}
