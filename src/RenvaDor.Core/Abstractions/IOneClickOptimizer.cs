using RenvaDor.Core.Models.OneClick;

namespace RenvaDor.Core.Abstractions;

/// <summary>一键优化。</summary>
public interface IOneClickOptimizer
{
    /// <summary>
    /// Progress carries a phase, a percent and a message. OneClickResult.Canceled records an early
    /// stop.
    /// </summary>
    Task<OneClickResult> RunAsync(
        IProgress<OneClickProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
