/*
 * Splits an uninstall command line into an executable path and argument text using string rules
 * alone. A leading quoted path is taken up to its closing quote. Otherwise the earliest known
 * executable extension that is followed by whitespace or the end marks the split, and failing
 * that, the first space does. Success means a non-empty executable path.
 */
namespace RenvaDor.Core.Services;

/// <summary>
/// 把注册表里的卸载命令（常见为 <c>"C:\Program Files\App\unins000.exe" /SILENT</c>
/// 或 <c>C:\App\uninst.exe /S</c>）拆成可执行文件路径与参数，供“可信静默卸载”使用。
/// 只做字符串拆分，不执行、不展开任何环境变量或自定义变量。
/// </summary>
public static class UninstallCommandParser
{
    /// <summary>可识别的可执行扩展名，用于在不带引号的命令里截出执行文件路径。</summary>
    private static readonly string[] KnownExtensions = { ".exe", ".msi", ".bat", ".cmd", ".scr", ".com" };

    /// <summary>解析成功时返回 true，并给出可执行文件路径与原始参数文本（可能为空）。</summary>
    public static bool TrySplit(string? uninstallString, out string executablePath, out string arguments)
    {
        executablePath = string.Empty;
        arguments = string.Empty;

        var command = uninstallString?.Trim();
        if (string.IsNullOrWhiteSpace(command))
        {
            return false;
        }

        // 形如 "path with space.exe" /args
        if (command.StartsWith('"'))
        {
            var closing = command.IndexOf('"', 1);
            // Needs at least one character between the quotes. An empty pair or a missing closing
            // quote falls through with the leading quotes stripped, and an empty pair then ends as
            // false.
            if (closing > 1)
            {
                executablePath = command.Substring(1, closing - 1).Trim();
                arguments = command[(closing + 1)..].Trim();
                return executablePath.Length > 0;
            }

            // 引号没闭合就退化成去掉开头引号后重新处理
            command = command.TrimStart('"');
        }

        // 不带引号但路径里可能含空格（Program Files）——按已知扩展名截断
        var splitAt = FindKnownExtensionEnd(command);
        if (splitAt > 0)
        {
            executablePath = command[..splitAt].Trim();
            arguments = command[splitAt..].Trim();
            return executablePath.Length > 0;
        }

        // 实在没有已知扩展名：退化为第一个空格切分
        var firstSpace = command.IndexOf(' ');
        if (firstSpace < 0)
        {
            executablePath = command;
            return executablePath.Length > 0;
        }

        executablePath = command[..firstSpace].Trim();
        arguments = command[(firstSpace + 1)..].Trim();
        return executablePath.Length > 0;
    }

    /// <summary>返回命令中第一个后接空白或位于结尾的已知扩展名之后的位置；找不到返回 -1。</summary>
    private static int FindKnownExtensionEnd(string command)
    {
        var best = -1;
        foreach (var extension in KnownExtensions)
        {
            var index = command.IndexOf(extension, StringComparison.OrdinalIgnoreCase);
            while (index >= 0 && index + extension.Length < command.Length && !char.IsWhiteSpace(command[index + extension.Length]))
            {
                index = command.IndexOf(extension, index + 1, StringComparison.OrdinalIgnoreCase);
            }

            if (index < 0)
            {
                continue;
            }

            var end = index + extension.Length;
            // Keeps the earliest end across all extensions, so a .com later in the arguments does
            // not override an earlier .exe.
            if (best < 0 || end < best)
            {
                best = end;
            }
        }

        return best;
    }
}
