/*
 * Exposes admin HTTP endpoints over insights: paged and filtered listing, fetching one with its
 * audit log, creating one, linking source episodes, and marking an insight validated or
 * invalidated. Each action turns query strings or request bodies into filter or command objects,
 * hands them to the injected insight service, and maps the returned Insight entities into DTOs
 * through two static mappers. Write actions record the caller's Name claim as the actor, or the
 * literal "admin" when that claim is absent. Read actions also need the InsightsRead policy and
 * write actions InsightsWrite.
 */
using Ogham.Api.Dtos.Admin;
using Ogham.Application.Commands;
using Ogham.Application.Interfaces;
using Ogham.Application.Queries;
using Ogham.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Ogham.Api.Controllers.Admin;

[ApiController]
[Route("api/v1/admin/insights")]
[Authorize]
public class InsightsController : ControllerBase
{
    private readonly IInsightService _insightService;

    public InsightsController(IInsightService insightService)
    {
        _insightService = insightService;
    }

    [HttpGet]
    [Authorize(Policy = "InsightsRead")]
    public async Task<IActionResult> List(
        [FromQuery] string? status,
        [FromQuery] string? tags,
        [FromQuery] string? category,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        CancellationToken ct = default)
    {
        // Parsing ignores case, and names that don't parse are dropped rather than rejected; for
        // example "a, ,b" splits into "a" and "b", and each is kept only if Enum.TryParse accepts
        // it, which includes numeric strings.
        var statuses = status?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => Enum.TryParse<InsightStatus>(s, true, out var parsed) ? (InsightStatus?)parsed : null)
            .Where(s => s.HasValue)
            .Select(s => s!.Value)
            .ToList();

        // Tags are split and trimmed the same way but are kept exactly as typed, with no
        // validation or case change.
        var tagList = tags?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        InsightCategory? cat = null;
        // An unknown category is ignored, so the list is not filtered by category instead of
        // returning an error.
        if (!string.IsNullOrEmpty(category) && Enum.TryParse<InsightCategory>(category, true, out var parsedCat))
            cat = parsedCat;

        // Empty status or tag lists become null, so "status=foo" with nothing valid, or "tags=,",
        // behaves as if that filter were absent; page and pageSize go through as given.
        var filter = new InsightListFilter(
            statuses?.Count > 0 ? statuses : null,
            tagList?.Count > 0 ? tagList : null,
            cat,
            page,
            pageSize);

        var (insights, total) = await _insightService.ListAsync(filter, ct);

        // The total match count goes in the X-Total-Count header, and the body is only the current
        // page's array.
        Response.Headers["X-Total-Count"] = total.ToString();

        return Ok(insights.Select(MapToResponse).ToList());
    }

    [HttpGet("{id:guid}")]
    [Authorize(Policy = "InsightsRead")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct)
    {
        var insight = await _insightService.GetAsync(id, ct);
        // A null result from the service means the id is unknown and gives 404; the detail shape
        // also carries the audit log.
        return insight is null
            ? NotFound(new { error = $"Insight {id} not found." })
            : Ok(MapToDetailResponse(insight));
    }

    [HttpPost]
    [Authorize(Policy = "InsightsWrite")]
    public async Task<IActionResult> Create(
        [FromBody] CreateInsightRequest request,
        CancellationToken ct)
    {
        // Only the two text fields are checked here; category, confidence and tags reach the
        // service as sent.
        if (string.IsNullOrWhiteSpace(request.SituationPattern))
            return BadRequest(new { error = "SituationPattern is required." });
        if (string.IsNullOrWhiteSpace(request.Recommendation))
            return BadRequest(new { error = "Recommendation is required." });

        var actor = User.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value ?? "admin";

        var command = new CreateInsightCommand(
            request.Category,
            request.SituationPattern,
            request.Recommendation,
            request.Confidence,
            request.Tags,
            Actor: actor);

        var insight = await _insightService.CreateAsync(command, ct);

        // Responds 201 with a Location pointing at Get for the new id, and a body in the list-item
        // shape without the audit log.
        return CreatedAtAction(nameof(Get), new { id = insight.Id }, MapToResponse(insight));
    }

    [HttpPost("{id:guid}/episodes")]
    [Authorize(Policy = "InsightsWrite")]
    public async Task<IActionResult> LinkEpisodes(
        Guid id,
        [FromBody] LinkEpisodesRequest request,
        CancellationToken ct)
    {
        // A null or empty EpisodeIds list is rejected before the service is called.
        if (request.EpisodeIds is not { Count: > 0 })
            return BadRequest(new { error = "At least one episodeId is required." });

        try
        {
            // The three groups the service returns are passed into the body unchanged, and a
            // KeyNotFoundException it throws becomes a 404 carrying that exception's message.
            var (linked, skipped, notFound) = await _insightService.LinkEpisodesAsync(id, request.EpisodeIds, ct);
            return Ok(new { insightId = id, linked, skipped, notFound });
        }
        catch (KeyNotFoundException ex)
        {
            return NotFound(new { error = ex.Message });
        }
    }

    [HttpPatch("{id:guid}/validate")]
    [Authorize(Policy = "InsightsWrite")]
    public async Task<IActionResult> Validate(
        Guid id,
        [FromBody] ValidateInsightRequest request,
        CancellationToken ct)
    {
        var actor = User.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value ?? "admin";

        var command = new ValidateInsightCommand(
            request.CorrectedRecommendation,
            actor);

        // As in Get, a null result from the service is reported as 404.
        var insight = await _insightService.ValidateAsync(id, command, ct);

        return insight is null
            ? NotFound(new { error = $"Insight {id} not found." })
            : Ok(MapToResponse(insight));
    }

    [HttpPatch("{id:guid}/invalidate")]
    [Authorize(Policy = "InsightsWrite")]
    public async Task<IActionResult> Invalidate(
        Guid id,
        [FromBody] InvalidateInsightRequest request,
        CancellationToken ct)
    {
        var actor = User.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value ?? "admin";
        var command = new InvalidateInsightCommand(actor, request.Comment);

        // Same null-to-404 handling as Validate; the optional comment travels in the command with
        // the actor.
        var insight = await _insightService.InvalidateAsync(id, command, ct);

        return insight is null
            ? NotFound(new { error = $"Insight {id} not found." })
            : Ok(MapToResponse(insight));
    }

    /// <summary>
    /// EffectiveScore is computed here rather than read from the entity; for Confidence 0.8 and
    /// RelevanceScore 0.5 it is 0.4. Enum values are sent lowercased. Tags and SourceEpisodeCount
    /// read navigation collections, so the service must return the entity with InsightTags (each
    /// with its Tag) and EpisodeInsights populated.
    /// </summary>
    private static InsightResponse MapToResponse(Domain.Entities.Insight i) => new()
    {
        Id = i.Id,
        Category = i.Category.ToString().ToLower(),
        SituationPattern = i.SituationPattern,
        Recommendation = i.Recommendation,
        Confidence = i.Confidence,
        RelevanceScore = i.RelevanceScore,
        EffectiveScore = i.Confidence * i.RelevanceScore,
        Status = i.Status.ToString().ToLower(),
        AccessCount = i.AccessCount,
        Tags = i.InsightTags.Select(it => it.Tag.Value).ToList(),
        SourceEpisodeCount = i.EpisodeInsights.Count,
        CreatedAt = i.CreatedAt,
        LastAccessedAt = i.LastAccessedAt
    };

    /// <summary>
    /// Repeats every MapToResponse field and adds the audit log, so changes to one mapper must be
    /// made in the other to keep the list and detail shapes aligned; each entry's action is
    /// lowercased like the other enums.
    /// </summary>
    private static InsightDetailResponse MapToDetailResponse(Domain.Entities.Insight i) => new()
    {
        Id = i.Id,
        Category = i.Category.ToString().ToLower(),
        SituationPattern = i.SituationPattern,
        Recommendation = i.Recommendation,
        Confidence = i.Confidence,
        RelevanceScore = i.RelevanceScore,
        EffectiveScore = i.Confidence * i.RelevanceScore,
        Status = i.Status.ToString().ToLower(),
        AccessCount = i.AccessCount,
        Tags = i.InsightTags.Select(it => it.Tag.Value).ToList(),
        SourceEpisodeCount = i.EpisodeInsights.Count,
        CreatedAt = i.CreatedAt,
        LastAccessedAt = i.LastAccessedAt,
        AuditLog = i.AuditLogs.Select(a => new AuditLogEntryDto
        {
            Id = a.Id,
            Action = a.Action.ToString().ToLower(),
            Actor = a.Actor,
            Comment = a.Comment,
            OccurredAt = a.OccurredAt
        }).ToList()
    };
}
