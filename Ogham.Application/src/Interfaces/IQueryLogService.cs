/*
 * Reads query logs: filtered lists, single details, counts overall or since a given time, average
 * returned insights and final score, and a heatmap.
 */
using Ogham.Application.Results;

namespace Ogham.Application.Interfaces;

public interface IQueryLogService
{
    Task<(List<QueryLogListItem> Items, int Total)> ListAsync(QueryLogFilter filter, CancellationToken ct = default);
    Task<QueryLogDetail?> GetAsync(Guid id, CancellationToken ct = default);
    Task<int> GetTotalQueryCountAsync(CancellationToken ct = default);
    /// <summary>
    /// Lacks the Async suffix of its neighbours, though it still returns a Task and must be
    /// awaited.
    /// </summary>
    Task<int> GetQueryCountSince(DateTime since, CancellationToken ct = default);
    Task<float?> GetAvgReturnedInsightsAsync(CancellationToken ct = default);
    Task<float?> GetAvgFinalScoreAsync(CancellationToken ct = default);
    Task<HeatmapResult> GetHeatmapAsync(HeatmapFilter filter, CancellationToken ct = default);
}
