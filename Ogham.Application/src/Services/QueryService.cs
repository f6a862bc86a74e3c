/*
 * Answers a free-text situation with stored insights and episodes, ranked by a hybrid of semantic
 * and lexical matching. Each public method builds an EF Core candidate query from filters and
 * optionally translates the situation to English. It then embeds that text and asks the database
 * search for three times the limit, and reranks the results in memory before trimming. QueryAsync
 * and QueryEpisodesAsync apply fair-use limits based on the PAT's prior QueryLog count and
 * contributor score, and each writes its own QueryLog row. QueryAsync also updates access data on
 * returned insights and lists pending outcomes. RecallForGraphAsync skips fair-use, logging and
 * saving, and can add episode results plus the links between returned episodes and insights.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Ogham.Application.Configuration;
using Ogham.Application.Commands;
using Ogham.Application.Interfaces;
using Ogham.Application.Results;
using Ogham.Domain.Entities;
using Ogham.Domain.Enums;

namespace Ogham.Application.Services;

/// <summary>
/// Holds only injected collaborators, so each call's state lives in its locals and the shared data
/// context.
/// </summary>
public sealed class QueryService : IQueryService
{
    /// <summary>
    /// Shared by every method; QueryAsync calls SaveChangesAsync on it twice, once for insight
    /// access updates and once for the query log, as separate commits.
    /// </summary>
    private readonly IOghamDb _db;
    private readonly IEmbeddingClient _embedder;
    private readonly IInsightService _insightService;
    private readonly IContributorScoreService _scoreService;
    private readonly ITranslationService _translation;
    private readonly OghamConfig _config;
    private readonly ILogger<QueryService> _logger;

    public QueryService(
        IOghamDb db,
        IEmbeddingClient embedder,
        IInsightService insightService,
        IContributorScoreService scoreService,
        ITranslationService translation,
        OghamConfig config,
        ILogger<QueryService> logger)
    {
        _db = db;
        _embedder = embedder;
        _insightService = insightService;
        _scoreService = scoreService;
        _translation = translation;
        _config = config;
        _logger = logger;
    }

    public async Task<QueryResult> QueryAsync(QueryCommand command, CancellationToken ct = default)
    {
        var totalSw = Stopwatch.StartNew();

        // The requested limit is capped but has no lower bound. For example, a null Limit with
        // DefaultLimit 10 gives 10, and a request of 200 with MaxLimit 50 gives 50. A requested 0
        // returns nothing, because Take(0) is empty.
        var limit = Math.Min(command.Limit ?? _config.Query.DefaultLimit, _config.Query.MaxLimit);

        // This floor is compared against Confidence * RelevanceScore in the candidate filter
        // below.
        var minScore = command.MinEffectiveScore ?? _config.Query.DefaultMinEffectiveScore;
        // When the request gives no status filter, the configured names are parsed
        // case-insensitively. Enum.Parse throws on an unknown name, so a bad config entry fails
        // every query that relies on the default.
        var statusFilter = command.FilterStatus
            ?? _config.Query.DefaultStatus.Select(s => Enum.Parse<InsightStatus>(s, ignoreCase: true)).ToList();

        // -------------------------------------------------------------------
        // Fair-use: for PATs past the grace period whose contributor score is
        // below the threshold, lower the returned-item limit and raise the
        // effective-score floor. Disabled in config, omitted per request
        // (FairUseApplies), or requests without a PAT are untouched.
        // -------------------------------------------------------------------
        FairUseInfo? fairUseInfo = null;
        // All three conditions must hold; requests without a PatId are never limited.
        if (_config.FairUse.Enabled && command.FairUseApplies && command.PatId is not null)
        {
            // Counts earlier QueryLog rows for this PAT from both insight and episode queries,
            // since both methods log PatId. The current request is not yet logged. With
            // GracePeriodQueries 20, counts 0 through 19 are exempt, and the 21st query is the
            // first to be checked.
            var queryCount = await _db.QueryLogs
                .CountAsync(l => l.PatId == command.PatId, ct);

            if (queryCount >= _config.FairUse.GracePeriodQueries)
            {
                var score = await _scoreService.GetScoreAsync(command.PatId.Value, ct);
                // An equal score counts as meeting the threshold and is not limited.
                if (score < _config.FairUse.ContributorThreshold)
                {
                    // These values replace the earlier ones rather than taking a minimum. A
                    // request for 2 items with ReducedLimit 3 therefore gets 3, and a requested
                    // score floor above ReducedMinScore is lowered.
                    limit = _config.FairUse.ReducedLimit;
                    minScore = _config.FairUse.ReducedMinScore;
                    fairUseInfo = new FairUseInfo(
                        Limited:           true,
                        ContributorScore:  score,
                        Threshold:         _config.FairUse.ContributorThreshold,
                        Hint:              "Contribute episodes, outcomes, and feedback to receive full query results.");
                }
            }
        }

        // Build candidate insights query
        var candidateQuery = _db.Insights
            .Include(i => i.InsightTags).ThenInclude(it => it.Tag)
            .Include(i => i.EpisodeInsights).ThenInclude(ei => ei.Episode)
            .Include(i => i.UsageFeedbacks)
            .Where(i => statusFilter.Contains(i.Status));

        // Only the request side is lowercased; stored Tag.Value is compared as it is. An insight
        // passes if any one of its tags matches.
        if (command.FilterTags?.Count > 0)
        {
            var lowerTags = command.FilterTags.Select(t => t.ToLower()).ToList();
            candidateQuery = candidateQuery.Where(i =>
                i.InsightTags.Any(it => lowerTags.Contains(it.Tag.Value)));
        }

        // The filtered category is compared exactly, one category at a time.
        if (command.FilterCategory.HasValue)
            candidateQuery = candidateQuery.Where(i => i.Category == command.FilterCategory.Value);

        if (command.FilterEscalationType.HasValue)
        {
            // Filter insights sourced from episodes with matching escalation type
            var et = command.FilterEscalationType.Value;
            // An insight qualifies when at least one linked source episode has the given
            // escalation type. Insights with no linked episodes are dropped whenever this filter
            // is set.
            candidateQuery = candidateQuery.Where(i =>
                i.EpisodeInsights.Any(ei => ei.Episode.EscalationType == et));
        }

        // This is applied after fair-use, so a limited PAT uses ReducedMinScore here. For example,
        // Confidence 0.8 and RelevanceScore 0.5 give 0.4, which passes a floor of 0.3.
        candidateQuery = candidateQuery.Where(i => i.Confidence * i.RelevanceScore >= minScore);

        // This is a separate database round trip that counts filtered candidates before similarity
        // search. It is used only for the query log.
        var candidateCount = await candidateQuery.CountAsync(ct);

        // Normalize query to English for embedding (multi-language support)
        var embeddingText = command.Situation;
        if (_config.Query.NormalizeToEnglish)
        {
            // The translated text feeds both the embedding and the lexical half of the search. The
            // untranslated Situation is what gets logged.
            embeddingText = await _translation.NormalizeToEnglishAsync(command.Situation, ct);
        }

        // Only the embedding call is timed; translation time shows up only in the total latency.
        var embeddingSw = Stopwatch.StartNew();
        var embedding = await _embedder.EmbedAsync(embeddingText, ct);
        embeddingSw.Stop();

        // Out-of-range thresholds are clamped rather than rejected: 1.3 becomes 1 and -0.2 becomes
        // 0.
        var similarityThreshold = Math.Clamp(command.SemanticSimilarityThreshold ?? _config.Query.SemanticSimilarityThreshold, 0f, 1f);
        var semWeight = _config.Query.SemanticWeight;
        var lexWeight = _config.Query.LexicalWeight;

        // Asks for limit * 3 rows, because the final ranking multiplies by each insight's
        // effective score and can reorder what the search ranked. With limit 5, fifteen rows come
        // back and five are kept.
        var scored = await _db.FindSimilarInsightsAsync(
            embedding, embeddingText, candidateQuery, similarityThreshold, semWeight, lexWeight,
            _config.Query.LexicalIdfWeighting, limit * 3, ct);

        // Score candidates, sort by FinalScore and take `limit`.
        // Retrieval over-fetches (limit * 3).
        var scoredMatches = scored.Select(r =>
        {
            // The same weights passed to the search are reused here, so the search score and the
            // rerank use one formula before the effective-score factor.
            var (finalScore, effectiveScore) = ScoreInsight(r.Item, r.SemanticScore, r.LexicalScore, semWeight, lexWeight);
            return (Insight: r.Item, Similarity: r.SemanticScore, Lexical: r.LexicalScore,
                    EffectiveScore: effectiveScore, FinalScore: finalScore);
        });

        // ToList runs the deferred projection once. Ties on FinalScore keep the search order,
        // because OrderByDescending is stable.
        var returnedInsights = scoredMatches
            .OrderByDescending(x => x.FinalScore)
            .Take(limit)
            .ToList();

        // Increment AccessCount + update relevance
        foreach (var r in returnedInsights)
        {
            // These counters change only on insights actually returned, not on every candidate.
            r.Insight.AccessCount++;
            r.Insight.LastAccessedAt = DateTime.UtcNow;
            // Runs after the counters are set, so any use it makes of them sees this access. The
            // result reaches the database only through the save below.
            await _insightService.RecalculateRelevanceScoreAsync(r.Insight, ct);
        }

        // When nothing is returned, the save is skipped because nothing was changed.
        if (returnedInsights.Count > 0)
            await _db.SaveChangesAsync(ct);

        // Fetch pending outcomes for this client (async reminder)
        var pendingOutcomes = new List<PendingOutcomeItem>();
        // Pending outcomes are looked up only when a client name is given; otherwise the list
        // stays empty.
        if (!string.IsNullOrEmpty(command.ClientSystemName))
        {
            // Returns at most five of the client's episodes that still have no outcome, oldest
            // first. The match is on the name only, not the instance id.
            pendingOutcomes = await _db.Episodes
                .Where(e => e.ClientSystemName == command.ClientSystemName
                         && e.OutcomeResult == null)
                .OrderBy(e => e.CreatedAt)
                .Take(5)
                .Select(e => new PendingOutcomeItem(e.Id, e.Situation, e.DecisionChosenOption, e.CreatedAt))
                .ToListAsync(ct);
        }

        // Builds the response and tag list from the navigation properties loaded by the Include
        // calls on the candidate query.
        var insightMatches = returnedInsights.Select(r => new InsightMatch(
            r.Insight.Id,
            r.Insight.Category,
            r.Insight.SituationPattern,
            r.Insight.Recommendation,
            r.Insight.Confidence,
            r.Insight.RelevanceScore,
            r.EffectiveScore,
            r.Insight.Status,
            Tags: r.Insight.InsightTags.Select(it => it.Tag.Value).ToList(),
            SourceEpisodeCount: r.Insight.EpisodeInsights.Count,
            FinalScore: r.FinalScore,
            SemanticSimilarity: r.Similarity,
            LexicalScore: r.Lexical)).ToList();

        // Stopped before the log is built, so TotalLatencyMs leaves out the log write itself.
        totalSw.Stop();

        // Log the query (non-fatal — failure must not block the result)
        Guid? queryLogId = null;
        // Logging must not fail the query. If the write fails, the insight updates saved above
        // stay committed.
        try
        {
            // The id is set before the write, and the catch clears it, so callers never get an id
            // for a row that was not saved.
            queryLogId = Guid.NewGuid();
            // Limit, MinEffectiveScore and FilterStatus are logged as requested, null when
            // defaults applied, not as the effective or fair-use values. Mode and
            // EmbeddingLatencyMs treat an empty embedding as the text-only path.
            var log = new QueryLog
            {
                Id = queryLogId.Value,
                Timestamp = DateTime.UtcNow,
                PatId = command.PatId,
                ClientSystemName = command.ClientSystemName,
                ClientInstanceId = command.ClientInstanceId,
                Situation = command.Situation,
                FilterTags = command.FilterTags,
                FilterCategory = command.FilterCategory?.ToString(),
                FilterStatus = command.FilterStatus?.Select(s => s.ToString()).ToList(),
                RequestedLimit = command.Limit,
                MinEffectiveScore = command.MinEffectiveScore,
                CandidateCount = candidateCount,
                ReturnedCount = insightMatches.Count,
                ReturnedInsights = insightMatches.Select(i => new QueryLogInsight
                {
                    InsightId = i.InsightId,
                    FinalScore = i.FinalScore,
                    SemanticSimilarity = i.SemanticSimilarity,
                    EffectiveScore = i.EffectiveScore
                }).ToList(),
                PendingOutcomesCount = pendingOutcomes.Count,
                EmbeddingLatencyMs = embedding.Length > 0 ? (int)embeddingSw.ElapsedMilliseconds : null,
                TotalLatencyMs = (int)totalSw.ElapsedMilliseconds,
                Mode = embedding.Length > 0 ? "semantic" : "text"
            };
            _db.QueryLogs.Add(log);
            await _db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            queryLogId = null;
            // Only the first 80 characters of the situation are logged, so long inputs stay short
            // in logs.
            _logger.LogError(ex, "Failed to persist QueryLog for situation '{Situation}'", command.Situation[..Math.Min(80, command.Situation.Length)]);
        }

        // fairUseInfo stays null unless limiting applied.
        return new QueryResult(insightMatches, pendingOutcomes, queryLogId, fairUseInfo);
    }

    public async Task<EpisodeQueryResult> QueryEpisodesAsync(QueryEpisodesCommand command, CancellationToken ct = default)
    {
        var totalSw = Stopwatch.StartNew();

        // Same clamp as the insight query: capped at MaxLimit, with no lower bound.
        var limit = Math.Min(command.Limit ?? _config.Query.DefaultLimit, _config.Query.MaxLimit);

        // Fair-use: same reduced limit as the insight query.
        FairUseInfo? fairUseInfo = null;
        // Same gate and count as the insight query, but only the limit is reduced, since episodes
        // have no effective-score floor.
        if (_config.FairUse.Enabled && command.FairUseApplies && command.PatId is not null)
        {
            var queryCount = await _db.QueryLogs.CountAsync(l => l.PatId == command.PatId, ct);
            if (queryCount >= _config.FairUse.GracePeriodQueries)
            {
                var score = await _scoreService.GetScoreAsync(command.PatId.Value, ct);
                if (score < _config.FairUse.ContributorThreshold)
                {
                    limit = _config.FairUse.ReducedLimit;
                    fairUseInfo = new FairUseInfo(
                        Limited:           true,
                        ContributorScore:  score,
                        Threshold:         _config.FairUse.ContributorThreshold,
                        Hint:              "Contribute episodes, outcomes, and feedback to receive full query results.");
                }
            }
        }

        // There is no status or score filter, so every episode is a candidate unless tags narrow
        // it. AsQueryable lets the tag filter reassign the variable.
        var episodeCandidates = _db.Episodes
            .Include(e => e.EpisodeTags).ThenInclude(et => et.Tag)
            .Include(e => e.EpisodeInsights)
            .AsQueryable();

        if (command.FilterTags?.Count > 0)
        {
            // Tag matching works as for insights: only the request side is lowercased, and any
            // matching tag is enough.
            var lowerTags = command.FilterTags.Select(t => t.ToLower()).ToList();
            episodeCandidates = episodeCandidates.Where(e =>
                e.EpisodeTags.Any(et => lowerTags.Contains(et.Tag.Value)));
        }

        // Counts the tag-filtered set before similarity search; it is used only for the log.
        var candidateCount = await episodeCandidates.CountAsync(ct);

        // Normalize query to English for embedding (multi-language support)
        var embeddingText = command.Situation;
        if (_config.Query.NormalizeToEnglish)
        {
            embeddingText = await _translation.NormalizeToEnglishAsync(command.Situation, ct);
        }

        var embeddingSw = Stopwatch.StartNew();
        var embedding = await _embedder.EmbedAsync(embeddingText, ct);
        embeddingSw.Stop();

        var similarityThreshold = Math.Clamp(command.SemanticSimilarityThreshold ?? _config.Query.SemanticSimilarityThreshold, 0f, 1f);
        var semWeight = _config.Query.SemanticWeight;
        var lexWeight = _config.Query.LexicalWeight;

        // Asks for limit * 3 rows, as the insight path does, before the relevance floor and trim.
        var scored = await _db.FindSimilarEpisodesAsync(
            embedding, embeddingText, episodeCandidates, similarityThreshold, semWeight, lexWeight,
            _config.Query.LexicalIdfWeighting, limit * 3, ct);

        var weighted = scored
            .Select(r =>
            {
                // The score comes only from the semantic and lexical match; no confidence-style
                // factor is applied. The outcome's EpisodeQuality is passed to the match as its
                // own value.
                var weight = Scoring.RelevanceScore(r.SemanticScore, r.LexicalScore, semWeight, lexWeight);
                return new EpisodeMatch(
                    r.Item.Id, r.Item.Situation, r.Item.DecisionChosenOption,
                    weight, r.SemanticScore, r.LexicalScore, r.Item.EpisodeTags.Select(et => et.Tag.Value).ToList(),
                    weight,
                    Scoring.EpisodeQuality(r.Item.OutcomeResult),
                    r.Item.OutcomeResult);
            })
            .ToList();

        // A null MinRelevance means no floor. A given value is clamped to 0..1, so 1.5 keeps only
        // matches scoring exactly 1.
        var minRelevance = command.MinRelevance is null ? (float?)null : Math.Clamp(command.MinRelevance.Value, 0f, 1f);

        // The floor is applied to the over-fetched window, so fewer than limit matches may come
        // back even when more candidates exist outside it.
        var episodeMatches = weighted
            .Where(m => !minRelevance.HasValue || m.RelevanceScore >= minRelevance.Value)
            .OrderByDescending(m => m.RelevanceScore)
            .Take(limit)
            .ToList();

        totalSw.Stop();

        Guid? queryLogId = null;
        try
        {
            queryLogId = Guid.NewGuid();
            // There is no insight list or pending-outcome step here, so those fields are empty or
            // zero. Mode uses episode-specific strings to tell these rows apart from insight
            // queries.
            var log = new QueryLog
            {
                Id                 = queryLogId.Value,
                Timestamp          = DateTime.UtcNow,
                PatId              = command.PatId,
                ClientSystemName   = command.ClientSystemName,
                ClientInstanceId   = command.ClientInstanceId,
                Situation          = command.Situation,
                FilterTags         = command.FilterTags,
                RequestedLimit     = command.Limit,
                CandidateCount     = candidateCount,
                ReturnedCount      = episodeMatches.Count,
                ReturnedInsights   = [],
                PendingOutcomesCount = 0,
                EmbeddingLatencyMs = embedding.Length > 0 ? (int)embeddingSw.ElapsedMilliseconds : null,
                TotalLatencyMs     = (int)totalSw.ElapsedMilliseconds,
                Mode               = embedding.Length > 0 ? "semantic-episode" : "text-episodes"
            };
            _db.QueryLogs.Add(log);
            await _db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            queryLogId = null;
            // Failure handling matches the insight query: the error is logged, the returned id is
            // null, and the matches are still returned.
            _logger.LogError(ex, "Failed to persist QueryLog for episode-query situation '{Situation}'", command.Situation[..Math.Min(80, command.Situation.Length)]);
        }

        return new EpisodeQueryResult(episodeMatches, queryLogId, fairUseInfo);
    }

    /// <summary>
    /// Skips fair-use, logging, access counting and saving. The limit is used as passed, with no
    /// MaxLimit cap, and the caller cannot override the filters.
    /// </summary>
    public async Task<GraphRecallResult> RecallForGraphAsync(
        string situation,
        bool includeEpisodes,
        int limit,
        float? semanticThreshold = null,
        CancellationToken ct = default)
    {
        var statusFilter = _config.Query.DefaultStatus
            .Select(s => Enum.Parse<InsightStatus>(s, ignoreCase: true))
            .ToList();

        // Uses the configured default status list and effective-score floor; AsQueryable only
        // widens the static type.
        var candidateQuery = _db.Insights
            .Include(i => i.InsightTags).ThenInclude(it => it.Tag)
            .Include(i => i.EpisodeInsights).ThenInclude(ei => ei.Episode)
            .Include(i => i.UsageFeedbacks)
            .Where(i => statusFilter.Contains(i.Status))
            .Where(i => i.Confidence * i.RelevanceScore >= _config.Query.DefaultMinEffectiveScore)
            .AsQueryable();

        var embeddingText = situation;
        if (_config.Query.NormalizeToEnglish)
            embeddingText = await _translation.NormalizeToEnglishAsync(situation, ct);

        // Translation and embedding happen once, and the same embedding serves both the insight
        // and episode searches below.
        var embedding = await _embedder.EmbedAsync(embeddingText, ct);
        var semThreshold = Math.Clamp(semanticThreshold ?? _config.Query.SemanticSimilarityThreshold, 0f, 1f);
        var semWeight = _config.Query.SemanticWeight;
        var lexWeight = _config.Query.LexicalWeight;

        var insightScored = await _db.FindSimilarInsightsAsync(
            embedding, embeddingText, candidateQuery, semThreshold, semWeight, lexWeight,
            _config.Query.LexicalIdfWeighting, limit * 3, ct);

        // Ranks with the same ScoreInsight formula and limit * 3 over-fetch as QueryAsync, but
        // projects straight to InsightMatch.
        var insightMatches = insightScored
            .Select(r =>
            {
                var (finalScore, effective) = ScoreInsight(r.Item, r.SemanticScore, r.LexicalScore, semWeight, lexWeight);
                return new InsightMatch(
                    r.Item.Id,
                    r.Item.Category,
                    r.Item.SituationPattern,
                    r.Item.Recommendation,
                    r.Item.Confidence,
                    r.Item.RelevanceScore,
                    effective,
                    r.Item.Status,
                    Tags: r.Item.InsightTags.Select(it => it.Tag.Value).ToList(),
                    SourceEpisodeCount: r.Item.EpisodeInsights.Count,
                    FinalScore: finalScore,
                    SemanticSimilarity: r.SemanticScore,
                    LexicalScore: r.LexicalScore);
            })
            .OrderByDescending(x => x.FinalScore)
            .Take(limit)
            .ToList();

        var episodeMatches = new List<EpisodeMatch>();
        var episodeInsightLinks = new List<EpisodeInsightLink>();

        // Without episodes, both lists stay empty and no link query runs.
        if (includeEpisodes)
        {
            // Unlike QueryEpisodesAsync, no tag filter or relevance floor is applied to the
            // candidates.
            var episodeCandidates = _db.Episodes
                .Include(e => e.EpisodeTags).ThenInclude(et => et.Tag)
                .Include(e => e.EpisodeInsights)
                .AsQueryable();

            var episodeScored = await _db.FindSimilarEpisodesAsync(
                embedding, embeddingText, episodeCandidates, semThreshold, semWeight, lexWeight,
                _config.Query.LexicalIdfWeighting, limit * 3, ct);

            // Episodes are trimmed on their own, independent of which insights were kept.
            episodeMatches = episodeScored
                .Select(r =>
                {
                    var weight = Scoring.RelevanceScore(r.SemanticScore, r.LexicalScore, semWeight, lexWeight);
                    return new EpisodeMatch(
                        r.Item.Id,
                        r.Item.Situation,
                        r.Item.DecisionChosenOption,
                        weight,
                        r.SemanticScore,
                        r.LexicalScore,
                        r.Item.EpisodeTags.Select(et => et.Tag.Value).ToList(),
                        weight,
                        Scoring.EpisodeQuality(r.Item.OutcomeResult),
                        r.Item.OutcomeResult);
                })
                .OrderByDescending(e => e.Weight)
                .Take(limit)
                .ToList();

            // Resolve join table entries between returned insights and returned episodes.
            // A single SQL query replaces the per-pair queries that would result from
            // iterating over the cartesian product in C#.
            var insightIds = new HashSet<Guid>(insightMatches.Select(i => i.InsightId));
            // Both sets hold only the trimmed results, so links are found only between items
            // actually returned. An empty set on either side yields no links.
            var episodeIds = new HashSet<Guid>(episodeMatches.Select(e => e.EpisodeId));
            // One query with Contains on both id sets, translated to IN lists, fetches every
            // matching pair at once.
            episodeInsightLinks = await _db.EpisodeInsights
                .Where(ei => insightIds.Contains(ei.InsightId) && episodeIds.Contains(ei.EpisodeId))
                .Select(ei => new EpisodeInsightLink(ei.EpisodeId, ei.InsightId))
                .ToListAsync(ct);
        }

        return new GraphRecallResult(insightMatches, episodeMatches, episodeInsightLinks);
    }

    // -----------------------------------------------------------------------
    // Two-part scoring
    // -----------------------------------------------------------------------

    /// <summary>
    /// Computes final and effective scores for an insight given its semantic and lexical scores.
    ///
    /// <code>
    ///   effectiveScore = insight.Confidence * insight.RelevanceScore
    ///   finalScore     = (semWeight * similarity + lexWeight * lexicalScore) * effectiveScore
    /// </code>
    ///
    /// Both weights come from configuration.
    /// </summary>
    private static (float FinalScore, float EffectiveScore) ScoreInsight(
        Insight insight, float sim, float lex, float semW, float lexW)
    {
        var eff = insight.Confidence * insight.RelevanceScore;
        // For example, sim 0.8, lex 0.5, semW 0.7 and lexW 0.3 give a match of 0.56 + 0.15 = 0.71.
        // With Confidence 0.9 and RelevanceScore 0.5, eff is 0.45 and the final score is 0.71 ×
        // 0.45 = 0.3195.
        return ((semW * sim + lexW * lex) * eff, eff);
    }
}
