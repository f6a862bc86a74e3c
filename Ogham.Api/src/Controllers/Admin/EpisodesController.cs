/*
 * Gives admin callers under the EpisodesRead policy read access to stored episodes: a filtered,
 * paged list and a lookup by id. The list action turns query-string text into an
 * EpisodeListFilter, passes it to the episode service, reports the total match count in a response
 * header and maps each episode to an EpisodeResponse. The lookup maps the same fields in the same
 * way. Enum values go out as lower-case member names, and tag and insight links are flattened to
 * plain lists.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Ogham.Application.Interfaces;
using Ogham.Application.Queries;
using Ogham.Api.Dtos.Admin;
using Ogham.Domain.Enums;

namespace Ogham.Api.Controllers.Admin;

[ApiController]
[Route("api/v1/admin/episodes")]
[Authorize(Policy = "EpisodesRead")]
public class EpisodesController : ControllerBase
{
    private readonly IEpisodeService _episodeService;

    public EpisodesController(IEpisodeService episodeService)
    {
        _episodeService = episodeService;
    }

    /// <summary>
    /// Every filter is optional. When the query string omits them, page defaults to 1 and pageSize
    /// to 20.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] string? tags,
        [FromQuery] string? escalationType,
        [FromQuery] string? quality,
        [FromQuery] DateTime? fromDate,
        [FromQuery] DateTime? toDate,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        CancellationToken ct = default)
    {
        // Tags arrive as one comma-separated string. For example, " a, ,b" becomes ["a","b"]
        // because entries are trimmed and blanks are dropped. A missing parameter leaves tagList
        // null, and a list that ends up empty (say "tags=,") is also passed on as null, so it does
        // not filter.
        var tagList = tags?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

        EscalationType? et = null;
        // Parsing ignores case. Text that names no EscalationType member is dropped silently, so
        // the list simply isn't filtered by it and the request gets no 400.
        if (!string.IsNullOrEmpty(escalationType) && Enum.TryParse<EscalationType>(escalationType, true, out var parsed))
            et = parsed;

        EpisodeQuality? eq = null;
        // Quality follows the same rule: unrecognised text means no quality filter.
        if (!string.IsNullOrEmpty(quality) && Enum.TryParse<EpisodeQuality>(quality, true, out var pQuality))
            eq = pQuality;

        // DistillationStatus and Search are never set by this endpoint. Page and pageSize go to the service
        // unchecked.
        var filter = new EpisodeListFilter(
            Tags: tagList?.Count > 0 ? tagList : null,
            EscalationType: et,
            Quality: eq,
            DistillationStatus: null,
            FromDate: fromDate,
            ToDate: toDate,
            Search: null,
            Page: page,
            PageSize: pageSize);

        // The second value of the tuple is the count of all matches, not just the episodes on this
        // page.
        var (episodes, total) = await _episodeService.ListAsync(filter, ct);

        // Putting the total in the X-Total-Count header lets the body stay a bare JSON array while
        // callers still learn how many matches exist beyond this page.
        Response.Headers["X-Total-Count"] = total.ToString();

        // The nullable outcome and feedback enums stay null when unset because of the ?. calls.
        // Each tag link is read through et.Tag.Value, so the Tag on every link must be loaded.
        return Ok(episodes.Select(e => new EpisodeResponse
        {
            Id = e.Id,
            ClientSystemName = e.ClientSystemName,
            ClientSystemVersion = e.ClientSystemVersion,
            ClientInstanceId = e.ClientInstanceId,
            WorkflowType = e.WorkflowType,
            WorkflowGoal = e.WorkflowGoal,
            WorkflowPhase = e.WorkflowPhase,
            AgentId = e.AgentId,
            AgentType = e.AgentType,
            StepName = e.StepName,
            TaskDescription = e.TaskDescription,
            Situation = e.Situation,
            Options = e.Options,
            DecisionChosenOption = e.DecisionChosenOption,
            DecisionReasoning = e.DecisionReasoning,
            EscalationType = e.EscalationType.ToString().ToLower(),
            DebateTrace = e.DebateTrace,
            OutcomeResult = e.OutcomeResult?.ToString().ToLower(),
            OutcomeDescription = e.OutcomeDescription,
            OutcomeMetrics = e.OutcomeMetrics,
            OutcomeObservedAt = e.OutcomeObservedAt,
            HumanFeedbackRating = e.HumanFeedbackRating?.ToString().ToLower(),
            HumanFeedbackComment = e.HumanFeedbackComment,
            HumanFeedbackTimestamp = e.HumanFeedbackTimestamp,
            HumanFeedbackReviewer = e.HumanFeedbackReviewer,
            Quality = e.Quality.ToString().ToLower(),
            DistillationStatus = e.DistillationStatus.ToString().ToLower(),
            Tags = e.EpisodeTags.Select(et => et.Tag.Value).ToList(),
            CreatedAt = e.CreatedAt,
            InsightIds = e.EpisodeInsights.Select(ei => ei.InsightId).ToList()
        }).ToList());
    }

    /// <summary>
    /// The guid route constraint means a non-guid id never matches this action.
    /// </summary>
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct)
    {
        var episode = await _episodeService.GetAsync(id, ct);
        // A missing episode returns 404 with a message body, not an empty 404.
        if (episode is null)
            return NotFound(new { message = $"Episode {id} not found." });

        // This mapping copies List's field by field, so a change to EpisodeResponse must be made
        // in both places.
        return Ok(new EpisodeResponse
        {
            Id = episode.Id,
            ClientSystemName = episode.ClientSystemName,
            ClientSystemVersion = episode.ClientSystemVersion,
            ClientInstanceId = episode.ClientInstanceId,
            WorkflowType = episode.WorkflowType,
            WorkflowGoal = episode.WorkflowGoal,
            WorkflowPhase = episode.WorkflowPhase,
            AgentId = episode.AgentId,
            AgentType = episode.AgentType,
            StepName = episode.StepName,
            TaskDescription = episode.TaskDescription,
            Situation = episode.Situation,
            Options = episode.Options,
            DecisionChosenOption = episode.DecisionChosenOption,
            DecisionReasoning = episode.DecisionReasoning,
            EscalationType = episode.EscalationType.ToString().ToLower(),
            DebateTrace = episode.DebateTrace,
            OutcomeResult = episode.OutcomeResult?.ToString().ToLower(),
            OutcomeDescription = episode.OutcomeDescription,
            OutcomeMetrics = episode.OutcomeMetrics,
            OutcomeObservedAt = episode.OutcomeObservedAt,
            HumanFeedbackRating = episode.HumanFeedbackRating?.ToString().ToLower(),
            HumanFeedbackComment = episode.HumanFeedbackComment,
            HumanFeedbackTimestamp = episode.HumanFeedbackTimestamp,
            HumanFeedbackReviewer = episode.HumanFeedbackReviewer,
            Quality = episode.Quality.ToString().ToLower(),
            DistillationStatus = episode.DistillationStatus.ToString().ToLower(),
            Tags = episode.EpisodeTags.Select(et => et.Tag.Value).ToList(),
            CreatedAt = episode.CreatedAt,
            InsightIds = episode.EpisodeInsights.Select(ei => ei.InsightId).ToList()
        });
    }
}
