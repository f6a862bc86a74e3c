/*
 * Runs recall over insights or over episodes; RecallForGraphAsync takes a situation text, an
 * include-episodes flag, a limit and an optional semantic threshold.
 */
using Ogham.Application.Commands;
using Ogham.Application.Results;

namespace Ogham.Application.Interfaces;

public interface IQueryService
{
    Task<QueryResult> QueryAsync(QueryCommand command, CancellationToken ct = default);
    Task<EpisodeQueryResult> QueryEpisodesAsync(QueryEpisodesCommand command, CancellationToken ct = default);
    Task<GraphRecallResult> RecallForGraphAsync(string situation, bool includeEpisodes, int limit, float? semanticThreshold = null, CancellationToken ct = default);
}
