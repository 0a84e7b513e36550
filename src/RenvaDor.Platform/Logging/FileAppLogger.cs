using RenvaDor.Core.Abstractions;

namespace RenvaDor.Platform.Logging;

/// <summary>把带时间戳与级别的日志行追加到日志文件；各线程共用同一把锁。</summary>
public sealed class FileAppLogger : IAppLogger
{
    private readonly string _filePath;
    private readonly object _gate = new();

    public FileAppLogger(string filePath) => _filePath = filePath;

    public void Info(string message) => Write("信息", message, null);

    public void Warn(string message) => Write("警告", message, null);

    public void Error(string message, Exception exception) => Write("错误", message, exception);

    private void Write(string level, string message, Exception? exception)
    {
        // Local time with milliseconds; an exception appends its full text, stack trace included,
        // on the following lines.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        if (exception is not null)
        {
            line += Environment.NewLine + exception;
        }

        try
        {
            // One lock per instance serializes appends from every thread that uses it.
            lock (_gate)
            {
                // Recreated on each write so logging continues if the folder is removed while
                // running.
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                File.AppendAllText(_filePath, line + Environment.NewLine);
            }
        }
        catch (Exception)
        {
            // 日志写不进去不能影响正在进行的操作。
        }
    }
}
