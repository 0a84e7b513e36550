using System.Runtime.InteropServices;
using RenvaDor.Core.Abstractions;

namespace RenvaDor.Platform.Cleanup;

/// <summary>系统回收站（所有磁盘）：SHQueryRecycleBin 查询，SHEmptyRecycleBin 清空。</summary>
public sealed class RecycleBinService : IRecycleBinService
{
    private const uint SherbNoConfirmation = 0x1;
    private const uint SherbNoProgressUi = 0x2;
    private const uint SherbNoSound = 0x4;

    public (long ItemCount, long SizeBytes) Query()
    {
        // The native call requires the size field to hold the struct's size before it is called.
        var info = new ShQueryRbInfo { Size = Marshal.SizeOf<ShQueryRbInfo>() };
        // A null root queries all drives; a failing HRESULT throws instead of returning zeros.
        Marshal.ThrowExceptionForHR(SHQueryRecycleBin(null, ref info));
        return (info.NumItems, info.SizeBytes);
    }

    public bool Empty(out string? error)
    {
        error = null;
        try
        {
            // Flags suppress the confirmation, progress window and sound; the null root empties
            // every drive.
            var result = SHEmptyRecycleBin(IntPtr.Zero, null, SherbNoConfirmation | SherbNoProgressUi | SherbNoSound);
            if (result != 0)
            {
                // Codes that are not failure HRESULTs produce no exception, so the hex code is
                // reported instead.
                error = Marshal.GetExceptionForHR(result)?.Message ?? $"错误码 0x{result:X}";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ShQueryRbInfo
    {
        public int Size;
        public long SizeBytes;
        public long NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? rootPath, ref ShQueryRbInfo info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? rootPath, uint flags);
}
