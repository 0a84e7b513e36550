using RenvaDor.Core.Models.OneClick;

namespace RenvaDor.Core.Abstractions;

/// <summary>削减各进程的闲置工作集。</summary>
public interface IMemoryReleaser
{
    /// <summary>
    /// Reports bytes freed and the number of processes trimmed.
    /// </summary>
    MemoryReleaseResult Release(CancellationToken cancellationToken = default);
}
