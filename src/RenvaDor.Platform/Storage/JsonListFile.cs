using System.Text.Json;

namespace RenvaDor.Platform.Storage;

/// <summary>把一组记录整体读写为一个 JSON 数组文件；文件不存在视为空列表。</summary>
internal static class JsonListFile
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static List<T> Read<T>(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return new List<T>();
        }

        // A file containing JSON null yields an empty list. Malformed JSON throws to the caller.
        return JsonSerializer.Deserialize<List<T>>(File.ReadAllText(filePath), Options) ?? new List<T>();
    }

    public static void Write<T>(string filePath, IEnumerable<T> records)
    {
        // filePath needs a directory part. A bare file name gives an empty directory, and
        // CreateDirectory throws on it.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        File.WriteAllText(filePath, JsonSerializer.Serialize(records, Options));
    }
}
