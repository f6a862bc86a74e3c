/*
 * Exposes three MCP tools around insights: listing the episodes an insight was drawn from, listing
 * the direct neighbours of an insight, episode or tag, and recording feedback on an insight. Each
 * tool follows the same path: a McpScopeGuard check, then argument parsing that returns a JSON
 * error object on bad input, then one service call, then serialization of an anonymous projection.
 * Feedback submission also touches the contributor score service. It invalidates the caller's
 * cached score and then reads the score again, returning it alongside the acknowledgement.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Server;
using Ogham.Application.Commands;
using Ogham.Application.Interfaces;
using Ogham.Domain.Enums;

namespace Ogham.Api.Mcp.Agent;

/// <summary>
/// MCP tools for insight feedback and source drill-down.
/// </summary>
[McpServerToolType]
public sealed class InsightMcpTools
{
    private readonly IEpisodeService _episodeService;
    private readonly IFeedbackService _feedbackService;
    /// <summary>
    /// Used only by submit_feedback, and only when the caller carries a parseable "pat_id" claim.
    /// </summary>
    private readonly IContributorScoreService _scoreService;
    private readonly IGraphDataService _graphDataService;
    private readonly IHttpContextAccessor _http;

    public InsightMcpTools(
        IEpisodeService episodeService,
        IFeedbackService feedbackService,
        IContributorScoreService scoreService,
        IGraphDataService graphDataService,
        IHttpContextAccessor http)
    {
        _episodeService = episodeService;
        _feedbackService = feedbackService;
        _scoreService = scoreService;
        _graphDataService = graphDataService;
        _http = http;
    }

    [McpServerTool(Name = "get_insight_episodes")]
    [Description("Retrieve the source episodes that contributed to a given insight (drill-down).")]
    public async Task<string> GetInsightEpisodesAsync(
        [Description("Insight ID (GUID)")] string insightId,
        CancellationToken ct = default)
    {
        var scopeError = McpScopeGuard.Require(_http, "insights:read");
        if (scopeError is not null) return scopeError;

        if (!Guid.TryParse(insightId, out var iid))
            return System.Text.Json.JsonSerializer.Serialize(new { error = $"Invalid insightId '{insightId}'." });

        // There is no not-found check. Whatever sequence the service returns is serialized as a
        // JSON array.
        var episodes = await _episodeService.GetSourceEpisodesForInsightAsync(iid, ct);
        // This projection is narrower than get_episode's: it has no options, outcome description,
        // observed-at time or insight ids.
        var output = episodes.Select(e => new
        {
            id                  = e.Id,
            clientSystemName     = e.ClientSystemName,
            situation           = e.Situation,
            decisionChosenOption = e.DecisionChosenOption,
            decisionReasoning   = e.DecisionReasoning,
            escalationType      = e.EscalationType.ToString().ToLower(),
            outcomeResult       = e.OutcomeResult?.ToString().ToLower(),
            quality             = e.Quality.ToString().ToLower(),
            tags                = e.EpisodeTags.Select(et => et.Tag.Value),
            createdAt           = e.CreatedAt
        });

        return System.Text.Json.JsonSerializer.Serialize(output);
    }

    [McpServerTool(Name = "get_related")]
    [Description("Retrieve the direct (1-hop) neighbourhood of an insight, episode, or tag — provenance and tag links as a concise ranked list (not a raw graph).")]
    public async Task<string> GetRelatedAsync(
        [Description("Node ID — insight/episode GUID, or tag value")] string id,
        [Description("Node type: insight, episode, or tag")] string type,
        CancellationToken ct = default)
    {
        var scopeError = McpScopeGuard.Require(_http, "insights:read");
        if (scopeError is not null) return scopeError;

        // The `?.` lets a null type reach the pattern check and be rejected. Trimming and
        // lower-casing let " Episode " pass as "episode".
        var normalizedType = type?.Trim().ToLowerInvariant();
        if (normalizedType is not ("insight" or "episode" or "tag"))
            return System.Text.Json.JsonSerializer.Serialize(new { error = $"Unknown type '{type}'. Valid: insight, episode, tag." });

        // The id is not parsed as a GUID here, since a tag node's id is its tag value.
        // normalizedType is always one of the three accepted strings at this point.
        var related = await _graphDataService.GetRelatedAsync(id, normalizedType, ct);
        // The id is echoed exactly as given, while the type is echoed in normalized form.
        var output = new
        {
            id,
            type        = normalizedType,
            neighbours  = related.Select(r => new { id = r.Id, type = r.Type, label = r.Label, edgeKind = r.EdgeKind, weight = r.Weight })
        };

        return System.Text.Json.JsonSerializer.Serialize(output);
    }

    [McpServerTool(Name = "submit_feedback")]
    [Description("Submit usage feedback for an insight (helpful / partial / not_relevant / counterproductive). Pass the queryLogId from the query response to link feedback to the originating query.")]
    public async Task<string> SubmitFeedbackAsync(
        [Description("Insight ID (GUID)")] string insightId,
        [Description("Rating: helpful, partial, not_relevant, or counterproductive")] string rating,
        [Description("Your system name")] string? clientSystemName = null,
        [Description("Optional comment")] string? comment = null,
        [Description("queryLogId from the query response — links feedback to originating query")] string? queryLogId = null,
        CancellationToken ct = default)
    {
        var scopeError = McpScopeGuard.Require(_http, "feedback:write");
        if (scopeError is not null) return scopeError;

        if (!Guid.TryParse(insightId, out var iid))
            return System.Text.Json.JsonSerializer.Serialize(new { error = $"Invalid insightId '{insightId}'." });

        // Underscores are stripped before the case-insensitive parse. For example, "not_relevant"
        // becomes "notrelevant", which then matches an enum name spelled without the underscore.
        if (!Enum.TryParse<UsageFeedbackRating>(rating.Replace("_", ""), ignoreCase: true, out var parsedRating))
            return System.Text.Json.JsonSerializer.Serialize(new { error = $"Unknown rating '{rating}'. Valid: helpful, partial, not_relevant, counterproductive." });

        // The caller's PAT id comes from the "pat_id" claim, as in submit_episode. It is null when
        // the claim is absent or not a GUID.
        Guid? patId = null;
        var patIdStr = _http.HttpContext?.User?.FindFirst("pat_id")?.Value;
        if (!string.IsNullOrEmpty(patIdStr) && Guid.TryParse(patIdStr, out var parsedPatId))
            patId = parsedPatId;

        // An absent or malformed queryLogId becomes null. The feedback is still written, just not
        // linked to a query.
        Guid? queryLogIdParsed = null;
        if (!string.IsNullOrEmpty(queryLogId) && Guid.TryParse(queryLogId, out var parsedQlId))
            queryLogIdParsed = parsedQlId;

        var cmd = new SubmitFeedbackCommand(parsedRating, clientSystemName, comment, patId, queryLogIdParsed);
        var written = await _feedbackService.SubmitFeedbackAsync(iid, cmd, ct);

        // A false result from the feedback service is reported as a missing insight. In that case
        // no score work is done.
        if (!written)
            return System.Text.Json.JsonSerializer.Serialize(new { error = $"Insight {iid} not found." });

        // This runs only after the feedback was written. The invalidation comes before
        // GetScoreAsync below, so the score read next is not a cached value from before this
        // write.
        if (patId.HasValue) _scoreService.InvalidateCache(patId.Value);

        // The score stays null when there is no PAT id, or when the read below throws.
        float? contributorScore = null;
        if (patId.HasValue)
        {
            try
            {
                var scoreResult = await _scoreService.GetScoreAsync(patId.Value, ct);
                contributorScore = scoreResult;
            }
            catch
            {
                // score fetch is non-critical — do not fail feedback submission
            }
        }

        // The reply always has ok = true once feedback is written. contributorScore serializes as
        // null when no score was obtained.
        return System.Text.Json.JsonSerializer.Serialize(new { ok = true, contributorScore });
    }
}
