namespace RenvaDor.Core.Abstractions;

/// <summary>程序日志：各服务从界面线程与线程池写入。</summary>
public interface IAppLogger
{
    /// <summary>
    /// Implementations must handle concurrent calls from the UI thread and the thread pool.
    /// </summary>
    void Info(string message);

    void Warn(string message);

    void Error(string message, Exception exception);
}
