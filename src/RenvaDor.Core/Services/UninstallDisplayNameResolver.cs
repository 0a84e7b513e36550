using System.Text.RegularExpressions;

namespace RenvaDor.Core.Services;

/// <summary>
/// 判断一个安装程序显示名是否是“无人类可读语义”的临时 GUID 占位名。
/// 部分软件的卸载项把 <c>DisplayName</c> 设成一个随版本变化的 GUID（例如
/// <c>f4c2024c-4de4-4b05-827b-67ed777aba9f</c>），直接展示给用户等于没展示：
/// 看到应用就会问“这是什么软件”。这类名字没有任何信息量，不能拿来识别应用身份。
/// </summary>
public static partial class UninstallDisplayNameResolver
{
    /// <summary>标准分段型 GUID：<c>8-4-4-4-12</c> 十六进制，允许带花括号。</summary>
    [GeneratedRegex(@"^\{?[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}?$")]
    private static partial Regex GuidPattern();

    /// <summary>无连字符的等长 GUID：32 个十六进制字符，允许带花括号。</summary>
    [GeneratedRegex(@"^\{?[0-9A-Fa-f]{32}\}?$")]
    private static partial Regex CompressedGuidPattern();

    /// <summary>
    /// 该名字是否是无信息量的 GUID 占位名。空串与 null 一律视为“无名”而非临时名。
    /// </summary>
    public static bool IsCryptic(string? displayName)
    {
        // Null or blank returns false. Callers must test for a missing name separately.
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return false;
        }

        var trimmed = displayName.Trim();
        // Each brace is optional on its own, and any hex case is accepted.
        return GuidPattern().IsMatch(trimmed) || CompressedGuidPattern().IsMatch(trimmed);
    }
}
