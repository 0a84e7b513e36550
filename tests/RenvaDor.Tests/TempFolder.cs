/*
 * Gives each test its own temporary directory with a file logger inside it, plus helpers to build
 * paths and write sized files. Disposing it deletes the whole directory.
 */
using RenvaDor.Core.Abstractions;
using RenvaDor.Platform.Logging;

namespace RenvaDor.Tests;

/// <summary>测试自建的临时目录，测试结束即删除；日志也写在这里。</summary>
internal sealed class TempFolder : IDisposable
{
    public TempFolder()
    {
        // Creates a new, uniquely named directory under the system temp path each time.
        Root = Directory.CreateTempSubdirectory("renvador-").FullName;
        // The log lives inside Root, so a test can read RenvaDor.log and it is removed along with
        // the directory.
        Logger = new FileAppLogger(Combine("RenvaDor.log"));
    }

    public string Root { get; }

    public IAppLogger Logger { get; }

    public string Combine(string relativePath) => Path.Combine(Root, relativePath);

    /// <summary>
    /// Creates any missing parent folders, then writes a file of zero bytes of the given length so
    /// sizes are predictable.
    /// </summary>
    public string WriteFile(string relativePath, int bytes)
    {
        var path = Combine(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
