/*
 * Builds a SystemSnapshot of the local Windows machine each time Capture is called. The CPU
 * identity, the OS caption and the GPU name come from WMI and are cached in fields after the first
 * capture. Usage, temperature, memory, disks, process count and uptime are read fresh on each
 * call. CPU usage relies on state kept between calls: each capture stores the kernel32 idle and
 * busy totals and compares them with the previous ones, so the first capture reports 0. WMI
 * failures are logged through the logger and replaced by fallback values. A failed temperature
 * probe sets a flag that stops later probes.
 */
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using RenvaDor.Core.Abstractions;
using RenvaDor.Core.Models;

namespace RenvaDor.Platform.SystemInfo;

/// <summary>
/// 采集本机状态：CPU 名称、核心数、主频、操作系统名与显卡名经 WMI 只读一次；
/// CPU 占用（两次采集之间的 GetSystemTimes 差值）、温度、内存、磁盘、进程数与运行时间每次采集。
/// </summary>
public sealed class SystemInfoService : ISystemInfoService
{
    private readonly IAppLogger _logger;
    private CpuInfo? _cpu;
    private string? _osName;
    private string? _gpuName;
    /// <summary>
    /// Once set, ReadTemperature returns null for the rest of this instance's life without querying
    /// WMI again.
    /// </summary>
    private bool _temperatureUnsupported;
    /// <summary>
    /// Null until the first successful GetSystemTimes call. After that it holds the idle and busy
    /// totals from the previous capture, which serve as the baseline for the next usage figure.
    /// </summary>
    private (long Idle, long Busy)? _lastCpuTimes;

    public SystemInfoService(IAppLogger logger) => _logger = logger;

    public SystemSnapshot Capture()
    {
        // ReadCpu never returns null and both string lookups end in a non-null fallback, so each
        // of these three caches is filled on the first call and never queried again.
        _cpu ??= ReadCpu();
        _osName ??= ReadWmiString("SELECT Caption FROM Win32_OperatingSystem", "Caption") ?? RuntimeInformation.OSDescription;
        _gpuName ??= ReadWmiString("SELECT Name FROM Win32_VideoController", "Name") ?? "未知显卡";

        // A fresh CpuInfo copies the cached identity fields and adds this call's usage and
        // temperature, so the cached _cpu object itself is never changed. Uptime comes from
        // TickCount64, the milliseconds since boot.
        return new SystemSnapshot
        {
            Cpu = new CpuInfo
            {
                Name = _cpu.Name,
                PhysicalCores = _cpu.PhysicalCores,
                LogicalProcessors = _cpu.LogicalProcessors,
                MaxClockMhz = _cpu.MaxClockMhz,
                UsagePercent = ReadCpuUsage(),
                TemperatureCelsius = ReadTemperature()
            },
            Memory = ReadMemory(),
            Disks = ReadDisks(),
            RunningProcesses = CountProcesses(),
            Os = new OsInfo
            {
                Name = _osName,
                Version = Environment.OSVersion.Version.ToString(),
                Architecture = RuntimeInformation.OSArchitecture.ToString(),
                MachineName = Environment.MachineName,
                UserName = Environment.UserName,
                Uptime = TimeSpan.FromMilliseconds(Environment.TickCount64)
            },
            GpuName = _gpuName,
            CapturedAt = DateTime.Now
        };
    }

    /// <summary>
    /// Reads only the first Win32_Processor instance. A missing property becomes 0, except the
    /// logical processor count, which falls back to Environment.ProcessorCount. If no instance is
    /// found or the query throws, only the logical count is filled in.
    /// </summary>
    private CpuInfo ReadCpu()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor");
            using var processor = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
            if (processor is not null)
            {
                return new CpuInfo
                {
                    Name = (processor["Name"] as string)?.Trim() ?? "未知处理器",
                    PhysicalCores = Convert.ToInt32(processor["NumberOfCores"] ?? 0),
                    LogicalProcessors = Convert.ToInt32(processor["NumberOfLogicalProcessors"] ?? Environment.ProcessorCount),
                    MaxClockMhz = Convert.ToInt32(processor["MaxClockSpeed"] ?? 0)
                };
            }
        }
        catch (Exception ex)
        {
            _logger.Warn($"读取处理器信息失败：{ex.Message}");
        }

        return new CpuInfo { LogicalProcessors = Environment.ProcessorCount };
    }

    /// <summary>查询结果中第一个非空的字符串属性；查不到返回 null。</summary>
    private string? ReadWmiString(string query, string property)
    {
        try
        {
            // Enumerates instances in order and returns the first one whose property is a
            // non-blank string. For example, only the first video controller with a name is used.
            using var searcher = new ManagementObjectSearcher(query);
            foreach (var item in searcher.Get())
            {
                // Each enumerated object is disposed, including the one whose value is returned
                // early from inside the block.
                using (item)
                {
                    if (item[property] is string value && !string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warn($"WMI 查询失败（{query}）：{ex.Message}");
        }

        return null;
    }

    /// <summary>两次采集之间非空闲时间的占比；第一次采集没有参照，记为 0。</summary>
    private double ReadCpuUsage()
    {
        // If the call fails, the stored baseline is left untouched, so the next successful call
        // still compares against the last good sample.
        if (!GetSystemTimes(out var idle, out var kernel, out var user))
        {
            return 0;
        }

        // 内核时间包含空闲时间。
        var busy = kernel + user - idle;
        // The new sample is stored before the baseline check, so even the first call, which
        // returns 0, leaves a reference for the next one.
        var previous = _lastCpuTimes;
        _lastCpuTimes = (idle, busy);
        if (previous is not { } last)
        {
            return 0;
        }

        // Worked example: a baseline of (idle 1000, busy 3000) and a new sample of (1600, 3400)
        // give idleDelta 600, busyDelta 400 and total 1000, so usage is 40%.
        var idleDelta = idle - last.Idle;
        var busyDelta = busy - last.Busy;
        var total = idleDelta + busyDelta;
        // A total of zero or less means no time was counted between the two samples, which would
        // otherwise divide by zero. The clamp keeps the result within 0 to 100.
        return total <= 0 ? 0 : Math.Clamp(busyDelta * 100.0 / total, 0, 100);
    }

    /// <summary>ACPI 热区温度（十分之一开尔文）；系统不提供（或需要管理员权限）时不再反复查询。</summary>
    private double? ReadTemperature()
    {
        if (_temperatureUnsupported)
        {
            return null;
        }

        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            using var zone = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
            if (zone?["CurrentTemperature"] is { } raw)
            {
                // The raw value is in tenths of a kelvin. For example, 3032 becomes 303.2 K, about
                // 30 °C after subtracting 273.15, rounded to one decimal.
                return Math.Round(Convert.ToDouble(raw) / 10 - 273.15, 1);
            }
        }
        catch (Exception)
        {
            // 大多数机器不开放该类，按“不支持”处理。
        }

        // Reached both when the query throws and when it returns no zone or no value, so an empty
        // result also marks temperature as unsupported for good.
        _temperatureUnsupported = true;
        return null;
    }

    private static MemoryInfo ReadMemory()
    {
        // GlobalMemoryStatusEx needs the struct's own size in its length field before the call. If
        // the call fails, an empty MemoryInfo is returned instead.
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        return GlobalMemoryStatusEx(ref status)
            ? new MemoryInfo { TotalBytes = status.TotalPhys, AvailableBytes = status.AvailPhys }
            : new MemoryInfo();
    }

    private static List<DiskInfo> ReadDisks()
    {
        // For a system directory such as C:\Windows\system32 the root is "C:\", which matches
        // DriveInfo.Name before the trailing backslash is trimmed for display.
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
        // Only fixed drives that report ready are listed, so removable, network, optical and
        // unready drives are left out.
        return DriveInfo.GetDrives()
            .Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
            .Select(drive => new DiskInfo
            {
                Drive = drive.Name.TrimEnd('\\'),
                TotalBytes = drive.TotalSize,
                FreeBytes = drive.TotalFreeSpace,
                IsSystemDrive = string.Equals(drive.Name, systemRoot, StringComparison.OrdinalIgnoreCase)
            })
            .ToList();
    }

    private static int CountProcesses()
    {
        // Each Process object is disposed straight after enumeration, because only the count is
        // needed. The count is a snapshot taken at that moment.
        var processes = Process.GetProcesses();
        foreach (var process in processes)
        {
            process.Dispose();
        }

        return processes.Length;
    }

    /// <summary>
    /// Sequential layout keeps the fields in declaration order so they line up with the native
    /// MEMORYSTATUSEX structure during marshaling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    /// <summary>
    /// Each out value is a FILETIME total in 100-nanosecond units. Only differences between two
    /// calls are used, so the absolute scale does not matter.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);
}
