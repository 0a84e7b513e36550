/*
 * Resolves the icon the Windows shell associates with a path and turns it into a frozen WPF
 * bitmap, returning null when the shell reports no icon or any step throws. LoadIcon fills a
 * ShFileInfo struct through SHGetFileInfo, copies the returned native icon handle into a
 * BitmapSource, and destroys the handle in a finally block so it is released whether or not the
 * copy succeeds.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace RenvaDor.App.Services;

/// <summary>
/// 用 Windows Shell 取得文件的真实关联图标，只读解析指向文件的图标而已，不执行、不修改文件；
/// 解析不到或出错一律返回 null（软件没有可执行文件、路径已失效），调用方按原样显示占位。
/// </summary>
public static class AppIconService
{
    private const uint ShgfiIcon = 0x000000100;
    /// <summary>
    /// This flag is zero, so OR-ing it adds no bits; large icons are the shell's default size.
    /// </summary>
    private const uint ShgfiLargeIcon = 0x000000000;

    public static BitmapSource? LoadIcon(string path)
    {
        try
        {
            var info = new ShFileInfo();
            var flags = ShgfiIcon | ShgfiLargeIcon;
            var result = SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<ShFileInfo>(), flags);
            // A zero return means the call failed; a zero handle means it succeeded but supplied
            // no icon.
            if (result == IntPtr.Zero || info.IconHandle == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                var image = Imaging.CreateBitmapSourceFromHIcon(
                    info.IconHandle,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // Freezing lets a bitmap created on a background thread, as UninstallViewModel
                // does, be assigned and rendered on the UI thread.
                image.Freeze();
                return image;
            }
            finally
            {
                // The copy above no longer needs the handle, and without this call each lookup
                // would leave a native icon handle allocated.
                DestroyIcon(info.IconHandle);
            }
        }
        catch
        {
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public IntPtr IconHandle;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DisplayName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(
        string pszPath, uint dwFileAttributes,
        ref ShFileInfo psfi, uint cbFileInfo, uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);
}
