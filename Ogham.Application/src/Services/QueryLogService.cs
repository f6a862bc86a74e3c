/*
 * Reads stored query logs for dashboards and analysis: filtered, paged listings, single-log
 * detail, aggregate counts and averages, and time-bucketed heatmaps. ListAsync narrows the query
 * by client, date range and optionally tag, then pages it newest first. GetHeatmapAsync first
 * builds the ordered bucket start times, then a per-dimension builder loads the logs in range,
 * picks series keys and counts logs per bucket through BucketIndex. BucketIndex must round
 * timestamps exactly as BuildDateBuckets rounds its cursor, or no log will find its bucket.
 * Nothing is written back to the database.
 */
using Microsoft.EntityFrameworkCore;
using Ogham.Application.Interfaces;
using Ogham.Application.Results;
using Ogham.Domain.Entities;

namespace Ogham.Application.Services;

/// <summary>
/// Leitura de QueryLogs para dashboard e análises. Somente leitura.
/// </summary>
public sealed class QueryLogService : IQueryLogService
{
    private readonly IOghamDb _db;

    public QueryLogService(IOghamDb db) => _db = db;

    /// <summary>
    /// Returns one page of list items plus the total number of matching rows, so callers can
    /// compute the page count.
    /// </summary>
    public async Task<(List<QueryLogListItem> Items, int Total)> ListAsync(
        QueryLogFilter filter,
        CancellationToken ct = default)
    {
        // Filters are chained onto this query; each one is added only when its filter field is
        // set, and the date bounds are inclusive on both ends.
        var q = _db.QueryLogs.AsQueryable();

        if (!string.IsNullOrWhiteSpace(filter.ClientSystemName))
            q = q.Where(l => l.ClientSystemName == filter.ClientSystemName);
        if (filter.From.HasValue)
            q = q.Where(l => l.Timestamp >= filter.From.Value);
        if (filter.To.HasValue)
            q = q.Where(l => l.Timestamp <= filter.To.Value);

        // Tag filtering is JSON-based; EF Core SQLite + JSON translation can be flaky across
        // providers, so it is applied client-side to every matching row, before the total and the
        // page are taken.
        List<QueryLog>? tagged = null;
        if (!string.IsNullOrWhiteSpace(filter.Tag))
        {
            // The tag is lowercased before matching against each log's FilterTags.
            var tag = filter.Tag.ToLower();
            // When a tag is given, all matching rows are loaded newest first, so paging this
            // in-memory list gives the same order as the database path.
            tagged = (await q.OrderByDescending(l => l.Timestamp).ToListAsync(ct))
                .Where(l => l.FilterTags is not null && l.FilterTags.Contains(tag))
                .ToList();
        }

        // Total counts every row that matches the client, date and tag filters.
        var total = tagged?.Count ?? await q.CountAsync(ct);

        // A page below 1 becomes 1. Page size defaults to 20 when below 1 and is capped at 100, so
        // a request for 500 returns at most 100 items.
        var page = filter.Page < 1 ? 1 : filter.Page;
        var pageSize = filter.PageSize < 1 ? 20 : Math.Min(filter.PageSize, 100);

        // Uses the in-memory tagged list when a tag filter ran, otherwise pages in the database;
        // for example, page 3 with size 20 skips 40 rows and takes 20.
        var pageItems = tagged?.Skip((page - 1) * pageSize).Take(pageSize).ToList() ?? await q
            .OrderByDescending(l => l.Timestamp)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        // The top-score column is the highest FinalScore among the log's returned insights, or
        // null when none were returned.
        var items = pageItems.Select(l => new QueryLogListItem(
            l.Id,
            l.Timestamp,
            l.PatId,
            l.ClientSystemName,
            l.ClientInstanceId,
            l.Situation,
            l.CandidateCount,
            l.ReturnedCount,
            l.ReturnedInsights.Count > 0 ? l.ReturnedInsights.Max(i => i.FinalScore) : null,
            l.TotalLatencyMs,
            l.Mode
        )).ToList();

        return (items, total);
    }

    public async Task<QueryLogDetail?> GetAsync(Guid id, CancellationToken ct = default)
    {
        var l = await _db.QueryLogs.FirstOrDefaultAsync(x => x.Id == id, ct);
        // An unknown id yields null rather than an exception.
        if (l is null) return null;

        return new QueryLogDetail(
            l.Id,
            l.Timestamp,
            l.PatId,
            l.ClientSystemName,
            l.ClientInstanceId,
            l.Situation,
            l.FilterTags,
            l.FilterCategory,
            l.FilterStatus,
            l.RequestedLimit,
            l.MinEffectiveScore,
            l.CandidateCount,
            l.ReturnedCount,
            l.ReturnedInsights.Select(i => new QueryLogInsightItem(
                i.InsightId,
                i.FinalScore,
                i.SemanticSimilarity,
                i.EffectiveScore
            )).ToList(),
            l.PendingOutcomesCount,
            l.EmbeddingLatencyMs,
            l.TotalLatencyMs,
            l.Mode
        );
    }

    public Task<int> GetTotalQueryCountAsync(CancellationToken ct = default) =>
        _db.QueryLogs.CountAsync(ct);

    public Task<int> GetQueryCountSince(DateTime since, CancellationToken ct = default) =>
        _db.QueryLogs.CountAsync(l => l.Timestamp >= since, ct);

    public async Task<float?> GetAvgReturnedInsightsAsync(CancellationToken ct = default)
    {
        // AverageAsync over an empty sequence of non-nullable values throws, so an empty table is
        // checked first and reported as null.
        var hasAny = await _db.QueryLogs.AnyAsync(ct);
        if (!hasAny) return null;
        var avg = await _db.QueryLogs.AverageAsync(l => (double)l.ReturnedCount, ct);
        return (float)avg;
    }

    public async Task<float?> GetAvgFinalScoreAsync(CancellationToken ct = default)
    {
        // Only the 1000 most recent logs are considered, which bounds the rows loaded into memory.
        var logs = await _db.QueryLogs
            .OrderByDescending(l => l.Timestamp)
            .Take(1000)
            .ToListAsync(ct);

        // Each log with returned insights contributes its best FinalScore; logs that returned
        // nothing are left out of the average.
        var max = logs
            .Where(l => l.ReturnedInsights.Count > 0)
            .Select(l => l.ReturnedInsights.Max(i => i.FinalScore))
            .ToList();

        return max.Count == 0 ? null : max.Average();
    }

    public async Task<HeatmapResult> GetHeatmapAsync(
        HeatmapFilter filter,
        CancellationToken ct = default)
    {
        var dates = BuildDateBuckets(filter.From, filter.To, filter.Granularity);

        // Any dimension other than "tag" or "insight" produces the client heatmap.
        List<HeatmapSeries> series = filter.Dimension switch
        {
            "tag" => await BuildTagHeatmapAsync(dates, filter, ct),
            "insight" => await BuildInsightHeatmapAsync(dates, filter, ct),
            "client" => await BuildClientHeatmapAsync(dates, filter, ct),
            _ => await BuildClientHeatmapAsync(dates, filter, ct)
        };

        return new HeatmapResult(filter.Dimension, filter.Granularity, dates, series);
    }

    private static List<DateTime> BuildDateBuckets(
        DateTime from, DateTime to, string granularity)
    {
        var list = new List<DateTime>();
        // Week buckets start on Sunday, because DayOfWeek counts Sunday as 0; a Wednesday steps
        // back 3 days. Month buckets start on the first day of the month.
        var cursor = granularity switch
        {
            "month" => new DateTime(from.Year, from.Month, 1, 0, 0, 0, DateTimeKind.Utc),
            "week" => DateTime.SpecifyKind(from.Date.AddDays(-(int)from.DayOfWeek), DateTimeKind.Utc),
            _ => DateTime.SpecifyKind(from.Date, DateTimeKind.Utc)      // "day" default
        };

        // The end bound is inclusive, so a range whose end falls exactly on a bucket start still
        // gets that bucket.
        while (cursor <= to)
        {
            list.Add(cursor);
            cursor = granularity switch
            {
                "month" => cursor.AddMonths(1),
                "week" => cursor.AddDays(7),
                _ => cursor.AddDays(1)
            };
        }

        return list;
    }

    private static int BucketIndex(List<DateTime> dates, DateTime timestamp, string granularity)
    {
        var ts = DateTime.SpecifyKind(timestamp, DateTimeKind.Utc);
        // This rounding must mirror the cursor rules in BuildDateBuckets so the result equals one
        // of the listed bucket starts.
        var bucket = granularity switch
        {
            "month" => new DateTime(ts.Year, ts.Month, 1, 0, 0, 0, DateTimeKind.Utc),
            "week" => ts.Date.AddDays(-(int)ts.DayOfWeek),
            _ => ts.Date
        };
        // Returns -1 when the rounded time is not in the list, and callers then skip that log.
        return dates.FindIndex(d => d == bucket);
    }

    private async Task<List<HeatmapSeries>> BuildTagHeatmapAsync(
        List<DateTime> dates, HeatmapFilter filter, CancellationToken ct)
    {
        var logs = await _db.QueryLogs
            .Where(l => l.Timestamp >= filter.From && l.Timestamp <= filter.To)
            .ToListAsync(ct);

        // Takes the first 30 distinct tags in alphabetical order, not the 30 most frequent.
        var tags = logs
            .Where(l => l.FilterTags is not null)
            .SelectMany(l => l.FilterTags!)
            .Distinct()
            .OrderBy(t => t)
            .Take(30)
            .ToList();

        return tags.Select(tag =>
        {
            var counts = new int[dates.Count];
            // A log counts at most once for each tag it carries, but it can add to several tag
            // series.
            foreach (var log in logs.Where(l => l.FilterTags is not null && l.FilterTags.Contains(tag)))
            {
                var idx = BucketIndex(dates, log.Timestamp, filter.Granularity);
                if (idx >= 0) counts[idx]++;
            }
            return new HeatmapSeries(tag, counts.ToList());
        }).ToList();
    }

    private async Task<List<HeatmapSeries>> BuildInsightHeatmapAsync(
        List<DateTime> dates, HeatmapFilter filter, CancellationToken ct)
    {
        var logs = await _db.QueryLogs
            .Where(l => l.Timestamp >= filter.From && l.Timestamp <= filter.To)
            .ToListAsync(ct);

        // Picks the 20 insights returned most often in the range, counting every appearance across
        // all logs.
        var insightFreq = logs
            .SelectMany(l => l.ReturnedInsights.Select(i => i.InsightId))
            .GroupBy(id => id)
            .OrderByDescending(g => g.Count())
            .Take(20)
            .Select(g => g.Key)
            .ToList();

        // Labels come from the first 40 characters of each insight's situation pattern, loaded in
        // one query for all selected ids.
        var insightNames = await _db.Insights
            .Where(i => insightFreq.Contains(i.Id))
            .Select(i => new { i.Id, i.SituationPattern })
            .ToDictionaryAsync(x => x.Id, x => x.SituationPattern.Substring(0, Math.Min(40, x.SituationPattern.Length)), ct);

        return insightFreq.Select(insightId =>
        {
            var counts = new int[dates.Count];
            foreach (var log in logs.Where(l => l.ReturnedInsights.Any(i => i.InsightId == insightId)))
            {
                var idx = BucketIndex(dates, log.Timestamp, filter.Granularity);
                if (idx >= 0) counts[idx]++;
            }
            // Insights without a stored row are labeled with the first 8 characters of their id
            // instead.
            return new HeatmapSeries(
                insightNames.TryGetValue(insightId, out var name) ? name : insightId.ToString()[..8],
                counts.ToList());
        }).ToList();
    }

    private async Task<List<HeatmapSeries>> BuildClientHeatmapAsync(
        List<DateTime> dates, HeatmapFilter filter, CancellationToken ct)
    {
        var logs = await _db.QueryLogs
            .Where(l => l.Timestamp >= filter.From && l.Timestamp <= filter.To)
            .ToListAsync(ct);

        // Logs without a client name are ignored; up to 20 clients are kept, sorted
        // alphabetically.
        var clients = logs
            .Where(l => l.ClientSystemName is not null)
            .Select(l => l.ClientSystemName!)
            .Distinct()
            .OrderBy(c => c)
            .Take(20)
            .ToList();

        return clients.Select(client =>
        {
            var counts = new int[dates.Count];
            foreach (var log in logs.Where(l => l.ClientSystemName == client))
            {
                var idx = BucketIndex(dates, log.Timestamp, filter.Granularity);
                if (idx >= 0) counts[idx]++;
            }
            return new HeatmapSeries(client, counts.ToList());
        }).ToList();
    }
}
