/*
 * Serves agent-facing insight endpoints: graph neighbours of an insight, episode or tag node; the
 * source episodes distilled into an insight; and feedback on an insight. Each action checks its
 * input, calls one of three services and maps the results into DTOs. The related-nodes route
 * starts with ~/, so it ignores the controller's route prefix and is served at
 * api/v1/agent/related.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Ogham.Api.Dtos.Admin;
using Ogham.Api.Dtos.Agent;
using Ogham.Application.Commands;
using Ogham.Application.Interfaces;

namespace Ogham.Api.Controllers.Agent;

[ApiController]
[Route("api/v1/agent/insights")]
[Authorize]
public class InsightsController : ControllerBase
{
    /// <summary>
    /// Used only by GetEpisodes.
    /// </summary>
    private readonly IEpisodeService _episodeService;
    /// <summary>
    /// Used only by SubmitFeedback.
    /// </summary>
    private readonly IFeedbackService _feedbackService;
    /// <summary>
    /// Used only by GetRelated.
    /// </summary>
    private readonly IGraphDataService _graphDataService;

    public InsightsController(
        IEpisodeService episodeService,
        IFeedbackService feedbackService,
        IGraphDataService graphDataService)
    {
        _episodeService = episodeService;
        _feedbackService = feedbackService;
        _graphDataService = graphDataService;
    }

    /// <summary>
    /// Returns the related nodes for the given entity node.
    /// </summary>
    [HttpGet("~/api/v1/agent/related")]
    [Authorize(Policy = "InsightsRead")]
    public async Task<IActionResult> GetRelated(
        [FromQuery] string id,
        [FromQuery] string type,
        CancellationToken ct)
    {
        // Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(type))
            return BadRequest(new { error = "Both 'id' and 'type' query parameters are required." });

        // Trimmed and lower-cased with the invariant culture, so " Insight " becomes "insight".
        // The error message echoes the raw value as sent.
        var normalizedType = type.Trim().ToLowerInvariant();
        if (normalizedType is not ("insight" or "episode" or "tag"))
            return BadRequest(new { error = $"Unknown type '{type}'. Valid: insight, episode, tag." });

        // The id stays an untrimmed string rather than a Guid, and the service receives the
        // normalized type.
        var items = await _graphDataService.GetRelatedAsync(id, normalizedType, ct);

        // Echoes the id as sent and the normalized type, then copies each related item's fields
        // unchanged.
        return Ok(new RelatedResponse
        {
            Id = id,
            Type = normalizedType,
            Related = items.Select(r => new RelatedItemDto
            {
                Id = r.Id,
                Type = r.Type,
                Label = r.Label,
                EdgeKind = r.EdgeKind,
                Weight = r.Weight
            }).ToList()
        });
    }

    /// <summary>
    /// Returns the source episodes that were distilled into an insight.
    /// </summary>
    [HttpGet("{id:guid}/episodes")]
    [Authorize(Policy = "InsightsRead")]
    public async Task<IActionResult> GetEpisodes(Guid id, CancellationToken ct)
    {
        // An unknown insight id is not told apart here: whatever list the service returns, empty
        // or not, is sent with 200.
        var episodes = await _episodeService.GetSourceEpisodesForInsightAsync(id, ct);
        // Same mapping as EpisodesController.Get, except that InsightIds is left unset.
        var result = episodes.Select(e => new EpisodeResponse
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
            CreatedAt = e.CreatedAt
        }).ToList();
        return Ok(result);
    }

    /// <summary>Submits human feedback for an insight.</summary>
    [HttpPost("{id:guid}/feedback")]
    [Authorize(Policy = "FeedbackWrite")]
    public async Task<IActionResult> SubmitFeedback(
        Guid id,
        [FromBody] SubmitFeedbackRequest request,
        CancellationToken ct)
    {
        // Prefers the clientSystem claim and falls back to the name claim, so the name is null
        // when both are missing.
        var clientSystemName = User.FindFirst("clientSystem")?.Value
                               ?? User.FindFirst(
                                   System.Security.Claims.ClaimTypes.Name)?.Value;

        // Rating and comment pass through unchecked. PatId is null unless the pat_id claim parses
        // as a Guid.
        var command = new SubmitFeedbackCommand(
            Rating: request.Rating,
            ClientSystemName: clientSystemName,
            Comment: request.Comment,
            PatId: Guid.TryParse(User.FindFirst("pat_id")?.Value, out var patId) ? patId : null);

        // False means no insight has this id, giving 404. Success gives 204.
        var found = await _feedbackService.SubmitFeedbackAsync(id, command, ct);
        return found ? NoContent() : NotFound(new { error = $"Insight {id} not found." });
    }
}
