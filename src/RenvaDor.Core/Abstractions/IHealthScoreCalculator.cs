using RenvaDor.Core.Models;

namespace RenvaDor.Core.Abstractions;

/// <summary>根据系统快照计算健康评分。</summary>
public interface IHealthScoreCalculator
{
    /// <summary>
    /// Score is expected in the 0–100 range described on HealthScore.
    /// </summary>
    HealthScore Evaluate(SystemSnapshot snapshot);
}
