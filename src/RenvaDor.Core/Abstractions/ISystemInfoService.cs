using RenvaDor.Core.Models;

namespace RenvaDor.Core.Abstractions;

/// <summary>采集本机当前状态。</summary>
public interface ISystemInfoService
{
    /// <summary>
    /// Returns a point-in-time snapshot; callers capture again to refresh.
    /// </summary>
    SystemSnapshot Capture();
}
