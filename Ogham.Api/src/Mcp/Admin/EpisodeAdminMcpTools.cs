/*
 * Exposes two read-only MCP tools that let an admin client list episodes or fetch one, each
 * returning a JSON string. Both first check the "episodes:read" scope through McpScopeGuard and
 * return its error text unchanged when it reports one. Otherwise they parse loose string
 * arguments, call IEpisodeService, and project the entities into anonymous objects with enum
 * values lower-cased. Unparseable filter values are dropped rather than reported, while a bad or
 * unknown ID yields an error object.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Server;
using Ogham.Application.Interfaces;
using Ogham.Application.Queries;
using Ogham.Domain.Enums;

namespace Ogham.Api.Mcp.Admin;

[McpServerToolType]
public sealed class EpisodeAdminMcpTools(IEpisodeService episodeService, IHttpContextAccessor http)
{
    [McpServerTool(Name = "list_episodes")]
    [Description("Browse and filter episodes by tags, escalation type, quality, and date range.")]
    public async Task<string> ListEpisodesAsync(
        [Description("Filter by tags (comma-separated)")] string? tags = null,
        [Description("Filter by escalation type: autonomous, debate, human")] string? escalationType = null,
        [Description("Filter by quality: complete, incomplete")] string? quality = null,
        [Description("Filter from date (ISO 8601)")] string? fromDate = null,
        [Description("Filter to date (ISO 8601)")] string? toDate = null,
        [Description("Page number (default: 1)")] int page = 1,
        [Description("Page size (default: 20)")] int pageSize = 20,
        CancellationToken ct = default)
    {
        // The scope check runs before any argument parsing, so a caller without the scope gets
        // only the guard's error.
        var error = McpScopeGuard.Require(http, "episodes:read");
        if (error != null) return error;

        // Blank pieces are removed and the rest trimmed, so "a, ,b" becomes ["a","b"]; a string of
        // only commas gives an empty list, which the filter below turns into null, meaning no tag
        // filter.
        var tagList = tags?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        EscalationType? parsedEscalation = null;
        // Matching ignores case, so "Human" and "human" both work; an unrecognised value leaves
        // the filter null rather than producing an error.
        if (!string.IsNullOrEmpty(escalationType) && Enum.TryParse<EscalationType>(escalationType, true, out var et))
            parsedEscalation = et;

        EpisodeQuality? parsedQuality = null;
        if (!string.IsNullOrEmpty(quality) && Enum.TryParse<EpisodeQuality>(quality, true, out var q))
            parsedQuality = q;

        DateTime? parsedFrom = null, parsedTo = null;
        // The default DateTime.TryParse overload uses the current culture; a date it cannot read
        // is ignored in the same way as a missing one.
        if (!string.IsNullOrEmpty(fromDate) && DateTime.TryParse(fromDate, out var from)) parsedFrom = from;
        if (!string.IsNullOrEmpty(toDate) && DateTime.TryParse(toDate, out var to)) parsedTo = to;

        // Page and pageSize pass through unchanged, while distillation status and free-text search
        // are always left unset by this tool.
        var filter = new EpisodeListFilter(
            Tags: tagList?.Count > 0 ? tagList : null,
            EscalationType: parsedEscalation,
            Quality: parsedQuality,
            DistillationStatus: null,
            FromDate: parsedFrom,
            ToDate: parsedTo,
            Search: null,
            Page: page,
            PageSize: pageSize);

        var (items, totalCount) = await episodeService.ListAsync(filter, ct);

        // The response echoes page and pageSize so the caller can work out further pages from
        // totalCount; for example, a totalCount of 45 with a pageSize of 20 means three pages.
        return JsonSerializer.Serialize(new
        {
            totalCount,
            page,
            pageSize,
            items = items.Select(e => new
            {
                id = e.Id,
                clientSystemName = e.ClientSystemName,
                situation = e.Situation,
                chosenOption = e.DecisionChosenOption,
                escalationType = e.EscalationType.ToString().ToLower(),
                outcomeResult = e.OutcomeResult?.ToString().ToLower(),
                quality = e.Quality.ToString().ToLower(),
                distillationStatus = e.DistillationStatus.ToString().ToLower(),
                tags = e.EpisodeTags.Select(et => et.Tag.Value),
                createdAt = e.CreatedAt
            })
        });
    }

    [McpServerTool(Name = "get_episode")]
    [Description("Retrieve a single episode by ID.")]
    public async Task<string> GetEpisodeAsync(
        [Description("Episode ID (GUID)")] string episodeId,
        CancellationToken ct = default)
    {
        var error = McpScopeGuard.Require(http, "episodes:read");
        if (error != null) return error;

        // A malformed ID returns an error object instead of throwing, matching the not-found case
        // below.
        if (!Guid.TryParse(episodeId, out var id))
            return JsonSerializer.Serialize(new { error = $"Invalid episodeId '{episodeId}'." });

        var episode = await episodeService.GetAsync(id, ct);
        if (episode is null)
            return JsonSerializer.Serialize(new { error = $"Episode {id} not found." });

        // Unlike the list view, this response also carries the client system version, the decision
        // reasoning and the outcome description.
        return JsonSerializer.Serialize(new
        {
            id = episode.Id,
            clientSystemName = episode.ClientSystemName,
            clientSystemVersion = episode.ClientSystemVersion,
            situation = episode.Situation,
            chosenOption = episode.DecisionChosenOption,
            reasoning = episode.DecisionReasoning,
            escalationType = episode.EscalationType.ToString().ToLower(),
            outcomeResult = episode.OutcomeResult?.ToString().ToLower(),
            outcomeDescription = episode.OutcomeDescription,
            quality = episode.Quality.ToString().ToLower(),
            distillationStatus = episode.DistillationStatus.ToString().ToLower(),
            tags = episode.EpisodeTags.Select(et => et.Tag.Value),
            createdAt = episode.CreatedAt
        });
    }
}
