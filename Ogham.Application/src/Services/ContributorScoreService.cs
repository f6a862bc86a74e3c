/*
 * Computes a contributor score in [0, 1] for each personal access token from database counts of
 * its episodes, outcomes, feedback and queries, and keeps each score in the memory cache per
 * token. GetScoreAsync reads the cache first and falls back to ComputeScoreAsync, which weights
 * the counts from ComputeStatsAsync and passes the sum through a sigmoid. GetAllAsync walks every
 * non-revoked token, combines its stats, cached score and latest client name into a summary, and
 * assigns a fair-use status through DetermineStatus. InvalidateCache lets callers drop a token's
 * cached score so the next read recomputes it.
 */
using Ogham.Application.Configuration;
using Ogham.Application.Interfaces;
using Ogham.Application.Results;
using Ogham.Domain.Enums;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;

namespace Ogham.Application.Services;

/// <summary>
/// RESPONSABILITÉ FairUse : calcul du contributor_score et stats des contributeurs.
///
/// Score sigmoid = 1 / (1 + exp(-raw / 10)), avec score_raw = pondérations des stats du PAT.
/// Cache (score_cache_ttl_seconds) avec invalidation explicite par PAT.
/// </summary>
public sealed class ContributorScoreService : IContributorScoreService
{
    private readonly IOghamDb _db;
    private readonly IMemoryCache _cache;
    private readonly FairUseConfig _config;

    public ContributorScoreService(
        IOghamDb db,
        IMemoryCache cache,
        OghamConfig config)
    {
        _db = db;
        _cache = cache;
        // Only the fair-use section of the configuration is kept; weights, thresholds, the enabled
        // flag and the cache TTL all come from it.
        _config = config.FairUse;
    }

    /// <summary>
    /// Score sigmoid [0, 1], cached for the configured TTL.
    /// </summary>
    public async Task<float> GetScoreAsync(Guid patId, CancellationToken ct = default)
    {
        // The key format must match the one removed in InvalidateCache, or invalidation would
        // silently miss.
        var cacheKey = $"contributor_score_{patId}";
        // A cached score is returned as is, so new episodes or feedback only show up after the TTL
        // expires or InvalidateCache runs.
        if (_cache.TryGetValue(cacheKey, out float cached))
            return cached;

        var score = await ComputeScoreAsync(patId, ct);
        _cache.Set(cacheKey, score, TimeSpan.FromSeconds(_config.ScoreCacheTtlSeconds));
        return score;
    }

    /// <summary>
    /// Liste tous les PATs actifs avec leurs stats agrégées.
    /// </summary>
    public async Task<List<ContributorSummary>> GetAllAsync(CancellationToken ct = default)
    {
        // Revoked tokens are filtered out in the database, then each remaining token issues its
        // own set of queries inside the loop.
        var pats = await _db.PersonalAccessTokens
            .Where(p => p.RevokedAt == null)
            .ToListAsync(ct);

        var summaries = new List<ContributorSummary>();

        foreach (var pat in pats)
        {
            var stats = await ComputeStatsAsync(pat.Id, ct);
            var score = await GetScoreAsync(pat.Id, ct);
            var status = DetermineStatus(pat.FairUseApplies, stats.QueryCount, score);

            // Yields null when the token has no query logs.
            var lastClient = await _db.QueryLogs
                .Where(l => l.PatId == pat.Id)
                .OrderByDescending(l => l.Timestamp)
                .Select(l => l.ClientSystemName)
                .FirstOrDefaultAsync(ct);

            // Zero queries or zero returned items give a rate of 0, which avoids a division by
            // zero. Example: 6 feedbacks over 3 queries with 2 returned each gives 6 / (3 * 2) =
            // 1.0.
            var feedbackRate = stats.QueryCount > 0 && stats.AvgReturnedCount > 0
                ? stats.FeedbackCount / (stats.QueryCount * Math.Max(stats.AvgReturnedCount, 1f))
                : 0f;

            summaries.Add(new ContributorSummary(
                PatId: pat.Id,
                PatName: pat.Name,
                LastClientSystemName: lastClient,
                EpisodeCount: stats.EpisodesCount,
                CompleteEpisodeCount: stats.CompleteEpisodesCount,
                OutcomeCount: stats.OutcomesCount,
                FeedbackCount: stats.FeedbackCount,
                QueryCount: stats.QueryCount,
                QueriesWithoutFeedback: stats.QueryWithoutFeedback,
                FeedbackRate: feedbackRate,
                ContributorScore: score,
                FairUseApplies: pat.FairUseApplies,
                CurrentStatus: status,
                LastUsedAt: pat.LastUsedAt
            ));
        }

        // Summaries are built in token order and only sorted by score at the end, highest first.
        return summaries.OrderByDescending(s => s.ContributorScore).ToList();
    }

    /// <summary>
    /// Invalide le cache pour un PAT.
    /// </summary>
    public void InvalidateCache(Guid patId)
    {
        _cache.Remove($"contributor_score_{patId}");
    }

    // --- Private helpers ---

    private async Task<float> ComputeScoreAsync(Guid patId, CancellationToken ct)
    {
        var stats = await ComputeStatsAsync(patId, ct);
        var w = _config.Weights;

        // Queries without feedback are the only term that lowers the raw score.
        var scoreRaw =
            stats.EpisodesCount * w.Episode +
            stats.CompleteEpisodesCount * w.CompleteEpisode +
            stats.OutcomesCount * w.Outcome +
            stats.FeedbackCount * w.Feedback -
            stats.QueryWithoutFeedback * w.QueryWithoutFeedback;

        // Sigmoid: 1 / (1 + exp(-raw / 10))
        return (float)(1.0 / (1.0 + Math.Exp(-scoreRaw / 10.0)));
    }

    private async Task<(int EpisodesCount, int CompleteEpisodesCount, int OutcomesCount, int FeedbackCount, int QueryCount, int QueryWithoutFeedback, float AvgReturnedCount)> ComputeStatsAsync(Guid patId, CancellationToken ct)
    {
        var episodesCount = await _db.Episodes
            .CountAsync(e => e.PatId == patId, ct);

        var completeEpisodesCount = await _db.Episodes
            .CountAsync(e => e.PatId == patId && e.Quality == EpisodeQuality.Complete, ct);

        var outcomesCount = await _db.Episodes
            .CountAsync(e => e.PatId == patId && e.OutcomeResult != null, ct);

        var feedbackCount = await _db.InsightUsageFeedbacks
            .CountAsync(f => f.PatId == patId, ct);

        var queryCount = await _db.QueryLogs
            .CountAsync(l => l.PatId == patId, ct);

        // Feedback rows without a query log id still count in feedbackCount but mark no query as
        // answered; Distinct keeps several feedbacks on one query from counting it twice.
        var feedbackQueryIds = await _db.InsightUsageFeedbacks
            .Where(f => f.PatId == patId && f.QueryLogId != null)
            .Select(f => f.QueryLogId!.Value)
            .Distinct()
            .ToListAsync(ct);

        // The id list is sent as a collection inside the query, so every log whose id appears in
        // it is excluded from the count.
        var queryWithoutFeedback = await _db.QueryLogs
            .CountAsync(l => l.PatId == patId && !feedbackQueryIds.Contains(l.Id), ct);

        // AverageAsync on an empty sequence throws, so a token with no queries gets 0 without
        // reaching the database.
        var avgReturnedCount = queryCount > 0
            ? (float)await _db.QueryLogs
                .Where(l => l.PatId == patId)
                .AverageAsync(l => (double)l.ReturnedCount, ct)
            : 0f;

        return (
            EpisodesCount: episodesCount,
            CompleteEpisodesCount: completeEpisodesCount,
            OutcomesCount: outcomesCount,
            FeedbackCount: feedbackCount,
            QueryCount: queryCount,
            QueryWithoutFeedback: queryWithoutFeedback,
            AvgReturnedCount: avgReturnedCount
        );
    }

    /// <summary>
    /// Checks run in a fixed order: exempt tokens first, then a disabled feature gives Full, then
    /// the grace period, then the threshold. Example: with a grace period of 5, a token with 3
    /// queries is GracePeriod whatever its score.
    /// </summary>
    private ContributorStatus DetermineStatus(bool fairUseApplies, int queryCount, float score)
    {
        if (!fairUseApplies)
            return ContributorStatus.Exempt;

        if (!_config.Enabled)
            return ContributorStatus.Full;

        if (queryCount < _config.GracePeriodQueries)
            return ContributorStatus.GracePeriod;

        if (score < _config.ContributorThreshold)
            return ContributorStatus.Limited;

        return ContributorStatus.Full;
    }
}
