using System.Runtime.InteropServices;
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.Cleanup;

namespace RenvaDor.Platform.Cleanup;

/// <summary>删除单个文件：永久删除直接删；移入回收站经 Shell 的 SHFileOperation（可撤销、不弹界面）。</summary>
public sealed class FileDisposer : IFileDisposer
{
    private const uint FoDelete = 0x0003;
    private const ushort FofSilent = 0x0004;
    private const ushort FofNoConfirmation = 0x0010;
    private const ushort FofAllowUndo = 0x0040;
    private const ushort FofNoErrorUi = 0x0400;

    public bool TryDelete(string path, DeleteMode mode, out string? error)
    {
        error = null;
        try
        {
            // File.Delete does not throw when the file is already gone, so a missing file counts
            // as deleted here.
            if (mode == DeleteMode.Permanent)
            {
                File.Delete(path);
                return true;
            }

            // pFrom 需以两个 \0 结尾：封送器补一个，这里再补一个。
            var operation = new ShFileOpStruct
            {
                Func = FoDelete,
                From = path + "\0",
                Flags = FofSilent | FofNoConfirmation | FofAllowUndo | FofNoErrorUi
            };
            // AllowUndo sends the file to the Recycle Bin; the other flags suppress progress,
            // confirmation and error dialogs, so failures show up only in the return value.
            var result = SHFileOperation(ref operation);
            // A zero return with AnyOperationsAborted set still means the file was not removed.
            if (result != 0 || operation.AnyOperationsAborted)
            {
                error = $"移入回收站失败（错误码 0x{result:X}）";
                return false;
            }

            return true;
        }
        catch (UnauthorizedAccessException)
        {
            error = "没有删除该文件的权限";
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Field order and types must match the native SHFILEOPSTRUCTW; reordering or resizing any
    /// field breaks the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOpStruct
    {
        public IntPtr Hwnd;
        public uint Func;
        public string From;
        public string? To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool AnyOperationsAborted;
        public IntPtr NameMappings;
        public string? ProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShFileOpStruct fileOp);
}
