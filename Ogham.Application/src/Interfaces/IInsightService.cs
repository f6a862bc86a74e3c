/*
 * Insight operations: list, get, create, validate, invalidate, edit and delete, plus stats and the
 * links between insights and their episodes. Several return types are nullable, so a missing
 * insight id can be reported as null or false.
 */
using Ogham.Application.Commands;
using Ogham.Application.Queries;
using Ogham.Application.Results;
using Ogham.Domain.Entities;

namespace Ogham.Application.Interfaces;

public interface IInsightService
{
    Task<(List<Insight> Items, int Total)> ListAsync(InsightListFilter filter, CancellationToken ct = default);
    Task<Insight?> GetAsync(Guid insightId, CancellationToken ct = default);
    Task<Insight> CreateAsync(CreateInsightCommand command, CancellationToken ct = default);
    Task<Insight?> ValidateAsync(Guid insightId, ValidateInsightCommand command, CancellationToken ct = default);
    Task<Insight?> InvalidateAsync(Guid insightId, InvalidateInsightCommand command, CancellationToken ct = default);
    /// <summary>
    /// Takes the Insight entity itself rather than an id, so the caller passes an instance it has
    /// already loaded.
    /// </summary>
    Task RecalculateRelevanceScoreAsync(Insight insight, CancellationToken ct = default);
    Task<StatsResult> GetStatsAsync(CancellationToken ct = default);
    /// <summary>
    /// A batch link reports three separate counts: links newly made, links that already existed,
    /// and episode ids not found.
    /// </summary>
    Task<(int Linked, int AlreadyLinked, int NotFound)> LinkEpisodesAsync(Guid insightId, IEnumerable<Guid> episodeIds, CancellationToken ct = default);
    Task<bool> UnlinkEpisodeAsync(Guid insightId, Guid episodeId, CancellationToken ct = default);
    Task<Insight?> UpdateAsync(Guid insightId, UpdateInsightCommand command, CancellationToken ct = default);
    Task<bool> DeleteAsync(Guid insightId, CancellationToken ct = default);
}
