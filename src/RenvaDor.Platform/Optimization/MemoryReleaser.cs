using System.Diagnostics;
using System.Runtime.InteropServices;
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models.OneClick;

namespace RenvaDor.Platform.Optimization;

/// <summary>对能打开的每个进程调用 EmptyWorkingSet 削减闲置工作集；打不开的（系统进程、权限不足）跳过，不结束任何进程。</summary>
public sealed class MemoryReleaser : IMemoryReleaser
{
    private const uint ProcessSetQuota = 0x0100;
    private const uint ProcessQueryLimitedInformation = 0x1000;

    public MemoryReleaseResult Release(CancellationToken cancellationToken = default)
    {
        long freed = 0;
        var count = 0;
        var processes = Process.GetProcesses();
        try
        {
            foreach (var process in processes)
            {
                // Cancellation stops early and returns the totals gathered so far.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    // Read before trimming; WorkingSet64 throws for an exited process, which the
                    // catch below skips.
                    var before = process.WorkingSet64;
                    // EmptyWorkingSet needs both rights; processes that refuse them give a zero
                    // handle and are skipped.
                    var handle = OpenProcess(ProcessSetQuota | ProcessQueryLimitedInformation, false, process.Id);
                    if (handle == IntPtr.Zero)
                    {
                        continue;
                    }

                    try
                    {
                        if (!EmptyWorkingSet(handle))
                        {
                            // The finally still closes the handle when skipping here.
                            continue;
                        }
                    }
                    finally
                    {
                        CloseHandle(handle);
                    }

                    // Process caches its counters, so Refresh is required to see the new working
                    // set; any growth in between is clamped to zero.
                    process.Refresh();
                    freed += Math.Max(0, before - process.WorkingSet64);
                    count++;
                }
                catch (Exception)
                {
                    // 进程已退出或无法读取计数器：跳过。
                }
            }
        }
        finally
        {
            // Every Process object is disposed, including those left after a cancellation break.
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }

        return new MemoryReleaseResult { FreedBytes = freed, ProcessCount = count };
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EmptyWorkingSet(IntPtr process);
}
