namespace RenvaDor.Core.Formatting;

/// <summary>把字节数格式化为便于阅读的文本（1024 进制），如 “1.5 GB”。</summary>
public static class SizeFormatter
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

    public static string Format(long bytes) => Format((double)bytes);

    public static string Format(ulong bytes) => Format((double)bytes);

    public static string Format(double bytes)
    {
        // Negative input is formatted as "0 B".
        var value = Math.Max(0, bytes);
        var unit = 0;
        // Stops at PB, so larger values print as PB counts above 1024. Examples: 1023 gives "1023
        // B", 1536 gives "1.5 KB".
        while (value >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        // Bytes have no decimals; larger units keep at most one.
        return unit == 0 ? $"{value:0} B" : $"{value:0.#} {Units[unit]}";
    }
}
