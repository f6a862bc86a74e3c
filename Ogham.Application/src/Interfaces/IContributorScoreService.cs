/*
 * Reads a contributor score for one patId, or summaries for all contributors; InvalidateCache is
 * synchronous and keyed by the same patId.
 */
using Ogham.Application.Results;

namespace Ogham.Application.Interfaces;

public interface IContributorScoreService
{
    Task<float> GetScoreAsync(Guid patId, CancellationToken ct = default);
    Task<List<ContributorSummary>> GetAllAsync(CancellationToken ct = default);
    void InvalidateCache(Guid patId);
}
