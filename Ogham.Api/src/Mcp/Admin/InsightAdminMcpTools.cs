/*
 * Exposes insight administration as MCP tools that wrap IInsightService. Each tool first checks a
 * scope through McpScopeGuard: "insights:read" for listing and retrieval, "insights:write" for the
 * rest. It then parses its string arguments (GUIDs, comma-separated lists, case-insensitive enum
 * names), calls the service and returns a JSON string. Bad input and missing insights come back as
 * JSON objects with an error field rather than as exceptions. The class keeps no state between
 * calls beyond the two injected dependencies.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Server;
using Ogham.Application.Commands;
using Ogham.Application.Interfaces;
using Ogham.Application.Queries;
using Ogham.Domain.Enums;

namespace Ogham.Api.Mcp.Admin;

/// <summary>
/// Admin MCP tools for managing insights: browse, retrieve, create manually,
/// link episodes, validate, and invalidate.
/// </summary>
[McpServerToolType]
public sealed class InsightAdminMcpTools
{
    private readonly IInsightService _insightService;
    /// <summary>
    /// Handed to McpScopeGuard.Require on every call, so the scope check reads the current
    /// request's context.
    /// </summary>
    private readonly IHttpContextAccessor _http;

    public InsightAdminMcpTools(IInsightService insightService, IHttpContextAccessor http)
    {
        _insightService = insightService;
        _http = http;
    }

    [McpServerTool(Name = "list_insights"), Description("Browse and filter insights by status, tags, and category.")]
    public async Task<string> ListInsightsAsync(
        [Description("Filter by status (comma-separated): proposed, validated, fading, invalidated")] string? status = null,
        [Description("Filter by tags (comma-separated)")] string? tags = null,
        [Description("Filter by category: strategic, tactical, operational")] string? category = null,
        [Description("Page number (default: 1)")] int page = 1,
        [Description("Page size (default: 20)")] int pageSize = 20,
        CancellationToken ct = default)
    {
        // A non-null result from the guard is returned verbatim, so an unauthorized caller gets no
        // data and the service is never called.
        var err = McpScopeGuard.Require(_http, "insights:read");
        if (err is not null) return err;

        // Unrecognized status names are dropped silently rather than rejected. For example,
        // "validated, bogus ,fading" yields [Validated, Fading]. A list that ends up empty is
        // turned into null below.
        var statuses = status?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => Enum.TryParse<InsightStatus>(s, true, out var v) ? v : (InsightStatus?)null)
            .Where(s => s.HasValue).Select(s => s!.Value).ToList();

        var tagList = tags?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // An empty or unknown category becomes null, the same as omitting it. create_insight
        // instead rejects an unknown category with an error.
        InsightCategory? cat = string.IsNullOrEmpty(category) || !Enum.TryParse<InsightCategory>(category, true, out var c) ? null : c;

        // Empty status or tag lists are passed as null, the same as leaving the parameter out. So
        // "status=bogus" is not filtered by status at all. page and pageSize are forwarded without
        // any range check here.
        var filter = new InsightListFilter(
            statuses?.Count > 0 ? statuses : null,
            tagList?.Count > 0 ? tagList : null,
            cat, page, pageSize);

        // The service returns one page of insights together with the total match count, which is
        // echoed back for paging.
        var (insights, total) = await _insightService.ListAsync(filter, ct);
        // Enum values are written as lowercase names. combinedScore is computed here as confidence
        // times relevance: 0.8 × 0.5 gives 0.4.
        return JsonSerializer.Serialize(new
        {
            total, page, pageSize,
            insights = insights.Select(i => new
            {
                insightId = i.Id,
                category = i.Category.ToString().ToLower(),
                situationPattern = i.SituationPattern,
                recommendation = i.Recommendation,
                confidence = i.Confidence,
                relevanceScore = i.RelevanceScore,
                combinedScore = i.Confidence * i.RelevanceScore,
                status = i.Status.ToString().ToLower(),
                tags = i.InsightTags.Select(it => it.Tag.Value),
                accessCount = i.AccessCount,
                createdAt = i.CreatedAt,
            })
        });
    }

    [McpServerTool(Name = "get_insight"), Description("Retrieve a single insight including its full audit log.")]
    public async Task<string> GetInsightAsync(
        [Description("Insight ID (GUID)")] string insightId,
        CancellationToken ct = default)
    {
        var err = McpScopeGuard.Require(_http, "insights:read");
        if (err is not null) return err;

        // A malformed ID is rejected before any service call and echoed back in the error text.
        if (!Guid.TryParse(insightId, out var id))
            return JsonSerializer.Serialize(new { error = $"Invalid insightId '{insightId}'." });

        var insight = await _insightService.GetAsync(id, ct);
        // The service signals a missing insight with null, which becomes a not-found error.
        if (insight is null)
            return JsonSerializer.Serialize(new { error = $"Insight {id} not found." });

        // Unlike list_insights, this adds the linked episode count, the last access time and every
        // audit log entry, each with its action lowercased.
        return JsonSerializer.Serialize(new
        {
            insightId = insight.Id,
            category = insight.Category.ToString().ToLower(),
            situationPattern = insight.SituationPattern,
            recommendation = insight.Recommendation,
            confidence = insight.Confidence,
            relevanceScore = insight.RelevanceScore,
            combinedScore = insight.Confidence * insight.RelevanceScore,
            status = insight.Status.ToString().ToLower(),
            tags = insight.InsightTags.Select(it => it.Tag.Value),
            accessCount = insight.AccessCount,
            linkedEpisodes = insight.EpisodeInsights.Count,
            createdAt = insight.CreatedAt,
            lastAccessedAt = insight.LastAccessedAt,
            auditLog = insight.AuditLogs.Select(a => new
            {
                id = a.Id,
                action = a.Action.ToString().ToLower(),
                actor = a.Actor,
                comment = a.Comment,
                occurredAt = a.OccurredAt,
            })
        });
    }

    [McpServerTool(Name = "create_insight"), Description("Manually create a new insight. Status is set directly to 'validated'.")]
    public async Task<string> CreateInsightAsync(
        [Description("Category: strategic, tactical, or operational")] string category,
        [Description("Generalized situation pattern description")] string situationPattern,
        [Description("Actionable recommendation")] string recommendation,
        [Description("Confidence score 0.0–1.0")] float confidence = 0.8f,
        [Description("Tags (comma-separated)")] string tags = "",
        [Description("Actor (your name or identifier)")] string actor = "admin",
        CancellationToken ct = default)
    {
        var err = McpScopeGuard.Require(_http, "insights:write");
        if (err is not null) return err;

        // Category is matched case-insensitively, so "Tactical" works, but an unknown name stops
        // the call with an error.
        if (!Enum.TryParse<InsightCategory>(category, true, out var cat))
            return JsonSerializer.Serialize(new { error = $"Unknown category '{category}'. Valid: strategic, tactical, operational." });

        // The default empty string yields an empty list, not null. Confidence is passed on as
        // given; its 0.0–1.0 range is stated only in the parameter description.
        var tagList = tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        var cmd = new CreateInsightCommand(cat, situationPattern, recommendation, confidence, tagList, actor);
        var insight = await _insightService.CreateAsync(cmd, ct);

        // The response reports the status as stored on the insight the service returns.
        return JsonSerializer.Serialize(new { insightId = insight.Id, status = insight.Status.ToString().ToLower() });
    }

    [McpServerTool(Name = "link_episodes_to_insight"), Description("Link one or more existing episodes to an existing insight. Already-linked episodes are skipped.")]
    public async Task<string> LinkEpisodesToInsightAsync(
        [Description("Insight ID (GUID)")] string insightId,
        [Description("Comma-separated list of episode IDs (GUIDs) to link")] string episodeIds,
        CancellationToken ct = default)
    {
        var err = McpScopeGuard.Require(_http, "insights:write");
        if (err is not null) return err;

        if (!Guid.TryParse(insightId, out var iid))
            return JsonSerializer.Serialize(new { error = $"Invalid insightId '{insightId}'." });

        // Entries that are not GUIDs are skipped silently. For example, "x, <guid>, <guid>" yields
        // two IDs. Duplicates are not removed here.
        var ids = episodeIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => Guid.TryParse(s, out var g) ? (Guid?)g : null)
            .Where(g => g.HasValue).Select(g => g!.Value).ToList();

        // The error is returned only when no entry parses at all; partially valid input still
        // proceeds.
        if (ids.Count == 0)
            return JsonSerializer.Serialize(new { error = "No valid episode IDs provided." });

        // A KeyNotFoundException from the service becomes an error JSON carrying its message. Any
        // other exception propagates to the caller.
        try
        {
            // The three results from the service are echoed unchanged alongside the insight ID.
            var (linked, skipped, notFound) = await _insightService.LinkEpisodesAsync(iid, ids, ct);
            return JsonSerializer.Serialize(new { insightId = iid, linked, skipped, notFound });
        }
        catch (KeyNotFoundException ex)
        {
            return JsonSerializer.Serialize(new { error = ex.Message });
        }
    }

    [McpServerTool(Name = "validate_insight"), Description("Set an insight's status to validated, optionally correcting the recommendation.")]
    public async Task<string> ValidateInsightAsync(
        [Description("Insight ID (GUID)")] string insightId,
        [Description("Optional corrected recommendation text")] string? correctedRecommendation = null,
        [Description("Actor (your name or identifier)")] string actor = "admin",
        CancellationToken ct = default)
    {
        var err = McpScopeGuard.Require(_http, "insights:write");
        if (err is not null) return err;

        if (!Guid.TryParse(insightId, out var id))
            return JsonSerializer.Serialize(new { error = $"Invalid insightId '{insightId}'." });

        // A null correctedRecommendation is passed through as is.
        var cmd = new ValidateInsightCommand(correctedRecommendation, actor);
        var insight = await _insightService.ValidateAsync(id, cmd, ct);

        // A null result means the insight was not found. Otherwise the response includes
        // confidence as it stands after the service's update.
        return insight is null
            ? JsonSerializer.Serialize(new { error = $"Insight {id} not found." })
            : JsonSerializer.Serialize(new { insightId = insight.Id, status = insight.Status.ToString().ToLower(), confidence = insight.Confidence });
    }

    [McpServerTool(Name = "invalidate_insight"), Description("Remove an insight from the active set.")]
    public async Task<string> InvalidateInsightAsync(
        [Description("Insight ID (GUID)")] string insightId,
        [Description("Optional reason for invalidation")] string? comment = null,
        [Description("Actor (your name or identifier)")] string actor = "admin",
        CancellationToken ct = default)
    {
        var err = McpScopeGuard.Require(_http, "insights:write");
        if (err is not null) return err;

        if (!Guid.TryParse(insightId, out var id))
            return JsonSerializer.Serialize(new { error = $"Invalid insightId '{insightId}'." });

        // Argument order differs from ValidateInsightCommand: actor comes first here, then
        // comment.
        var cmd = new InvalidateInsightCommand(actor, comment);
        var insight = await _insightService.InvalidateAsync(id, cmd, ct);

        // A null result maps to the same not-found error used by the other tools.
        return insight is null
            ? JsonSerializer.Serialize(new { error = $"Insight {id} not found." })
            : JsonSerializer.Serialize(new { insightId = insight.Id, status = insight.Status.ToString().ToLower() });
    }
}
