/*
 * Exposes two MCP tools for retrieving learned guidance: one returns generalized insights and the
 * other concrete past episodes. Both follow the same path: check the caller's scope, parse
 * comma-separated filter strings and read two claims from the current HTTP user, build a command
 * for IQueryService, then reshape the result into an anonymous object with 1-based ranks and
 * normalized scores, serialized to a JSON string. The class holds only injected dependencies, and
 * each call is independent.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Server;
using Ogham.Application;
using Ogham.Application.Commands;
using Ogham.Application.Interfaces;
using Ogham.Domain.Enums;

namespace Ogham.Api.Mcp.Agent;

/// <summary>
/// Registered as an MCP tool type; its two public methods are the tools, named by their attributes
/// rather than their method names.
/// </summary>
[McpServerToolType]
public sealed class QueryMcpTools
{
    private readonly IQueryService _queryService;
    /// <summary>
    /// Read only for the semantic and lexical weights used in the query response.
    /// </summary>
    private readonly Ogham.Application.Configuration.OghamConfig _config;
    /// <summary>
    /// Supplies both the scope check and the claims; with no HttpContext or user, the pat_id lookup
    /// gives null and fair use stays on.
    /// </summary>
    private readonly IHttpContextAccessor _http;

    public QueryMcpTools(IQueryService queryService, Ogham.Application.Configuration.OghamConfig config,
        IHttpContextAccessor http)
    {
        _queryService = queryService;
        _config = config;
        _http = http;
    }

    [McpServerTool(Name = "query")]
    [Description("Retrieve DISTILLED, GENERALIZED guidance (insights) for the current situation — the validated 'what to do' " +
                 "patterns learned from many past decisions. Start here when making a decision. To see the CONCRETE past " +
                 "cases behind that guidance (actual decisions + outcomes), use 'query_episodes'. The two are " +
                 "complementary. Returns ranked insights + pending outcome reminders.")]
    public async Task<string> QueryAsync(
        [Description("Description of the current situation or decision context")]
            string situation,
        [Description("Your system name (used for pending outcome reminders)")]
            string? clientSystemName = null,
        [Description("Workflow run ID for correlating queries within a single run")]
            string? clientInstanceId = null,
        [Description("Filter by tags (comma-separated)")]
            string? tags = null,
        [Description("Filter by category: strategic, tactical, or operational")]
            string? category = null,
        [Description("Filter by status (comma-separated, default: validated)")]
            string? status = null,
        [Description("Maximum number of insights to return (default: 5)")]
            int? limit = null,
        [Description("Minimum effective score threshold (0.0–1.0)")]
            float? minEffectiveScore = null,
        [Description("Minimum semantic similarity 0.0–1.0 (default: server config ~0.4). Lower = broader sweep.")]
            float? semanticSimilarityThreshold = null,
        CancellationToken ct = default)
    {
        // The guard reports a denied scope as a returned string, not an exception, so the tool
        // hands that text straight back and no parsing or query runs.
        var scopeError = McpScopeGuard.Require(_http, "insights:query");
        if (scopeError is not null) return scopeError;

        // A null tags value stays null (no filter), but an empty or all-separator string becomes
        // an empty list; "a, ,b" gives ["a","b"].
        var parsedTags = tags?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // Parsing ignores case, and an unrecognised category silently becomes null, which removes
        // the filter rather than failing the call.
        InsightCategory? parsedCategory = !string.IsNullOrEmpty(category) && Enum.TryParse<InsightCategory>(category, true, out var c) ? c : null;
        // Entries that fail to parse are dropped, so a string with only bad entries yields an
        // empty list, not null; Enum.TryParse also accepts numeric text even when no member has
        // that value.
        List<InsightStatus>? parsedStatus = string.IsNullOrEmpty(status) ? null :
            status.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => Enum.TryParse<InsightStatus>(s, true, out var st) ? st : (InsightStatus?)null)
                .Where(s => s.HasValue).Select(s => s!.Value).ToList();

        // A missing or malformed pat_id claim leaves patId null instead of raising an error.
        Guid? patId = null;
        var patIdClaim = _http.HttpContext?.User?.FindFirst("pat_id")?.Value;
        if (!string.IsNullOrEmpty(patIdClaim) && Guid.TryParse(patIdClaim, out var pId)) patId = pId;
        // Fair use is on unless the claim is exactly "false"; "False" or any other value keeps it
        // on.
        var fairUseApplies = true;
        var fairUseClaim = _http.HttpContext?.User?.FindFirst("fairuse_applies")?.Value;
        if (fairUseClaim == "false") fairUseApplies = false;

        var command = new QueryCommand(situation, clientSystemName, clientInstanceId, parsedTags, parsedCategory, parsedStatus, null, limit, minEffectiveScore, PatId: patId, FairUseApplies: fairUseApplies, SemanticSimilarityThreshold: semanticSimilarityThreshold);
        var result = await _queryService.QueryAsync(command, ct);
        // Guards the empty case, where Max would throw on an empty sequence.
        var maxFinalScore = result.Insights.Count > 0
            ? result.Insights.Max(i => i.FinalScore) : 0;

        var semWeight = _config.Query.SemanticWeight;
        var lexWeight = _config.Query.LexicalWeight;
        // Scores are normalized against the highest FinalScore, so 0.8 and 0.4 become 1.0 and 0.5,
        // and all become 0 when that maximum is not positive. matchRank is the position in the
        // order returned by the service, starting at 1. matchTrustScore repeats EffectiveScore
        // under the name used by the episodes tool.
        var response = new
        {
            insights = result.Insights.Select((i, index) => new
            {
                insightId = i.InsightId,
                category = i.Category.ToString().ToLower(),
                situationPattern = i.SituationPattern,
                recommendation = i.Recommendation,
                confidence = i.Confidence,
                relevanceScore = i.RelevanceScore,
                effectiveScore = i.EffectiveScore,
                status = i.Status.ToString().ToLower(),
                tags = i.Tags,
                sourceEpisodeCount = i.SourceEpisodeCount,
                finalScore = i.FinalScore,
                semanticSimilarity = i.SemanticSimilarity,
                lexicalScore = i.LexicalScore,
                normalizedScore = maxFinalScore > 0 ? i.FinalScore / maxFinalScore : 0f,
                matchRank = index + 1,
                matchRelevanceScore = Scoring.RelevanceScore(i.SemanticSimilarity, i.LexicalScore, semWeight, lexWeight),
                matchTrustScore = i.EffectiveScore,
            }),
            pendingOutcomes = result.PendingOutcomes.Select(p => new
            {
                episodeId = p.EpisodeId,
                situation = p.Situation,
                chosenOption = p.DecisionChosenOption,
                createdAt = p.CreatedAt,
            }),
            queryLogId = result.QueryLogId,
            fairUse = result.FairUse is null ? null : new
            {
                limited = result.FairUse.Limited,
                contributorScore = result.FairUse.ContributorScore,
                threshold = result.FairUse.Threshold,
                hint = result.FairUse.Hint,
            },
        };

        // Uses default serializer options, so property names come out exactly as written in the
        // anonymous types, and fairUse is emitted as null when the service returns none.
        return JsonSerializer.Serialize(response);
    }

    /// <summary>
    /// Mirrors the query tool but returns episodes; per its description it is also counted and
    /// logged, so repeated calls are not free.
    /// </summary>
    [McpServerTool(Name = "query_episodes")]
    [Description("Retrieve CONCRETE PAST CASES (episodes) for the current situation — actual prior decisions " +
                 "with their reasoning and observed outcome. Use this for evidence/examples behind the insights, " +
                 "or to learn from specific past situations; complements 'query' (which returns generalized " +
                 "insights). Each result carries matchRelevanceScore (fit to your question) and qualityScore " +
                 "(outcome-based trust). Counted retrieval — writes a QueryLog entry like 'query'.")]
    public async Task<string> QueryEpisodesAsync(
        [Description("Description of the current situation or decision context")]
            string situation,
        [Description("Your system name (used for QueryLog correlation)")]
            string? clientSystemName = null,
        [Description("Workflow run ID for correlating queries within a single run")]
            string? clientInstanceId = null,
        [Description("Filter by tags (comma-separated)")]
            string? tags = null,
        [Description("Maximum number of episodes to return (default: 5)")]
            int? limit = null,
        [Description("Minimum relevance threshold 0.0–1.0 — filters out weakly matching episodes")]
            float? minRelevance = null,
        [Description("Minimum semantic similarity 0.0–1.0 (default: server config ~0.4). Lower = broader sweep.")]
            float? semanticSimilarityThreshold = null,
        CancellationToken ct = default)
    {
        // Requires the same scope as the insights tool, so one grant covers both.
        var scopeError = McpScopeGuard.Require(_http, "insights:query");
        if (scopeError is not null) return scopeError;

        // Tag parsing matches the insights tool: null means no filter, and blank entries are
        // removed.
        var parsedTags = tags?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        // Duplicates the claim handling in the insights tool, so a change to either claim's
        // meaning has to be made in both places.
        Guid? patId = null;
        var patIdClaim = _http.HttpContext?.User?.FindFirst("pat_id")?.Value;
        if (!string.IsNullOrEmpty(patIdClaim) && Guid.TryParse(patIdClaim, out var pId)) patId = pId;
        var fairUseApplies = true;
        var fairUseClaim = _http.HttpContext?.User?.FindFirst("fairuse_applies")?.Value;
        if (fairUseClaim == "false") fairUseApplies = false;

        var command = new QueryEpisodesCommand(situation, clientSystemName, clientInstanceId, parsedTags, limit, minRelevance, PatId: patId, FairUseApplies: fairUseApplies, SemanticSimilarityThreshold: semanticSimilarityThreshold);
        var result = await _queryService.QueryEpisodesAsync(command, ct);
        // Zero on an empty result keeps Max from throwing; the maximum is the baseline that
        // matchNormalizedScore divides against.
        var maxRelevance = result.Episodes.Count > 0 ? result.Episodes.Max(e => e.RelevanceScore) : 0;

        // outcomeResult is null when an episode has no recorded outcome, and otherwise lowercased.
        // matchRank again follows the service's ordering.
        var response = new
        {
            episodes = result.Episodes.Select((e, index) => new
            {
                episodeId = e.EpisodeId,
                situation = e.Situation,
                chosenOption = e.DecisionChosenOption,
                outcomeResult = e.OutcomeResult?.ToString().ToLower(),
                matchRelevanceScore = e.RelevanceScore,
                matchNormalizedScore = Scoring.Normalize(e.RelevanceScore, maxRelevance),
                qualityScore = e.QualityScore,
                matchRank = index + 1,
                tags = e.Tags,
            }),
            queryLogId = result.QueryLogId,
            fairUse = result.FairUse is null ? null : new
            {
                limited = result.FairUse.Limited,
                contributorScore = result.FairUse.ContributorScore,
                threshold = result.FairUse.Threshold,
                hint = result.FairUse.Hint,
            },
        };

        // The response shape here differs from the insights tool: there are no pending outcomes,
        // and episode scores are named matchRelevanceScore and qualityScore.
        return JsonSerializer.Serialize(response);
    }
}
