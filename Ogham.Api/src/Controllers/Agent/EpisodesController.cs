/*
 * Exposes the agent-facing episode endpoints: read one episode by id, search for episodes similar
 * to a situation, submit a new episode, and update an episode's outcome. Each action checks its
 * required request fields, builds a command record from the request body and the caller's claims,
 * and passes it to the episode or query service. It then maps the service result into a response
 * DTO, sending enum values as lower-case names. Submit's Location header points at the route named
 * GetAgentEpisode, so that name must stay on Get.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Ogham.Api.Dtos.Admin;
using Ogham.Api.Dtos.Agent;
using Ogham.Application;
using Ogham.Application.Commands;
using Ogham.Application.Interfaces;

namespace Ogham.Api.Controllers.Agent;

/// <summary>
/// Every action needs an authenticated caller, and each action adds its own policy on top of that.
/// </summary>
[ApiController]
[Route("api/v1/agent/episodes")]
[Authorize]
public class EpisodesController : ControllerBase
{
    /// <summary>
    /// Used by Get, Submit and PatchOutcome.
    /// </summary>
    private readonly IEpisodeService _episodeService;
    /// <summary>
    /// Used only by Query.
    /// </summary>
    private readonly IQueryService _queryService;

    public EpisodesController(IEpisodeService episodeService, IQueryService queryService)
    {
        _episodeService = episodeService;
        _queryService = queryService;
    }

    /// <summary>
    /// Returns a single episode with full detail including outcome.
    /// </summary>
    [HttpGet("{id:guid}", Name = "GetAgentEpisode")]
    [Authorize(Policy = "EpisodesRead")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct)
    {
        // A null result means no episode has this id, which becomes a 404 with a JSON error body.
        var ep = await _episodeService.GetAsync(id, ct);
        if (ep is null)
            return NotFound(new { error = $"Episode {id} not found." });

        // Copies the entity field by field. Enums become lower-case names, and nullable enums stay
        // null when unset. The tag and insight link collections are flattened to tag values and
        // insight ids, which reads each link's Tag, so those must be populated.
        var result = new EpisodeResponse
        {
            Id = ep.Id,
            ClientSystemName = ep.ClientSystemName,
            ClientSystemVersion = ep.ClientSystemVersion,
            ClientInstanceId = ep.ClientInstanceId,
            WorkflowType = ep.WorkflowType,
            WorkflowGoal = ep.WorkflowGoal,
            WorkflowPhase = ep.WorkflowPhase,
            AgentId = ep.AgentId,
            AgentType = ep.AgentType,
            StepName = ep.StepName,
            TaskDescription = ep.TaskDescription,
            Situation = ep.Situation,
            Options = ep.Options,
            DecisionChosenOption = ep.DecisionChosenOption,
            DecisionReasoning = ep.DecisionReasoning,
            EscalationType = ep.EscalationType.ToString().ToLower(),
            DebateTrace = ep.DebateTrace,
            OutcomeResult = ep.OutcomeResult?.ToString().ToLower(),
            OutcomeDescription = ep.OutcomeDescription,
            OutcomeMetrics = ep.OutcomeMetrics,
            OutcomeObservedAt = ep.OutcomeObservedAt,
            HumanFeedbackRating = ep.HumanFeedbackRating?.ToString().ToLower(),
            HumanFeedbackComment = ep.HumanFeedbackComment,
            HumanFeedbackTimestamp = ep.HumanFeedbackTimestamp,
            HumanFeedbackReviewer = ep.HumanFeedbackReviewer,
            Quality = ep.Quality.ToString().ToLower(),
            DistillationStatus = ep.DistillationStatus.ToString().ToLower(),
            Tags = ep.EpisodeTags.Select(et => et.Tag.Value).ToList(),
            CreatedAt = ep.CreatedAt,
            InsightIds = ep.EpisodeInsights.Select(ei => ei.InsightId).ToList()
        };

        return Ok(result);
    }

    /// <summary>
    /// Query for episodes similar to the given situation.
    /// Returns matching episodes ranked by relevance.
    /// </summary>
    [HttpPost("query")]
    [Authorize(Policy = "InsightsQuery")]
    public async Task<IActionResult> Query([FromBody] QueryEpisodesRequest request, CancellationToken ct)
    {
        // Only the situation is checked. Tags, limit and minimum relevance go to the query service
        // exactly as sent, including nulls.
        if (string.IsNullOrWhiteSpace(request.Situation))
            return BadRequest(new { error = "Situation is required." });

        // Prefers the clientSystem claim and falls back to the name claim. Either can be missing,
        // which leaves the client system name null.
        var clientSystemName = User.FindFirst("clientSystem")?.Value
                               ?? User.FindFirst(ClaimTypes.Name)?.Value;

        // Agent queries never pass a client instance id, and the client system comes from the
        // claims, not the body.
        var command = new QueryEpisodesCommand(
            Situation: request.Situation,
            ClientSystemName: clientSystemName,
            ClientInstanceId: null,
            FilterTags: request.Tags,
            Limit: request.Limit,
            MinRelevance: request.MinRelevance);

        var result = await _queryService.QueryEpisodesAsync(command, ct);

        // An empty result uses 0 because Max on an empty sequence throws. For scores 0.8 and 0.4,
        // maxRelevance is 0.8.
        var maxRelevance = result.Episodes.Count > 0
            ? result.Episodes.Max(e => e.RelevanceScore)
            : 0f;

        // Rank is the 1-based position in the order the service returned, and nothing is re-sorted
        // here. NormalizedRelevance is computed from each raw score together with the highest
        // score in this response only, so it is not comparable across queries.
        return Ok(new QueryEpisodesResponse
        {
            Episodes = result.Episodes.Select((e, index) => new EpisodeMatchDto
            {
                EpisodeId = e.EpisodeId,
                Situation = e.Situation,
                DecisionChosenOption = e.DecisionChosenOption,
                OutcomeResult = e.OutcomeResult?.ToString().ToLower(),
                MatchRelevanceScore = e.RelevanceScore,
                NormalizedRelevance = Scoring.Normalize(e.RelevanceScore, maxRelevance),
                QualityScore = e.QualityScore,
                Rank = index + 1,
                Tags = e.Tags
            }).ToList(),
            QueryLogId = result.QueryLogId
        });
    }

    /// <summary>Submits a new episode from an agent.</summary>
    [HttpPost]
    [Authorize(Policy = "EpisodesWrite")]
    public async Task<IActionResult> Submit([FromBody] SubmitEpisodeRequest request, CancellationToken ct)
    {
        // The four required text fields are checked in this order, and only the first failure is
        // reported. All other fields pass through as received.
        if (string.IsNullOrWhiteSpace(request.ClientSystemName))
            return BadRequest(new { error = "ClientSystemName is required." });
        if (string.IsNullOrWhiteSpace(request.Situation))
            return BadRequest(new { error = "Situation is required." });
        if (string.IsNullOrWhiteSpace(request.DecisionChosenOption))
            return BadRequest(new { error = "DecisionChosenOption is required." });
        if (string.IsNullOrWhiteSpace(request.DecisionReasoning))
            return BadRequest(new { error = "DecisionReasoning is required." });

        // PatId comes from the pat_id claim when it parses as a Guid. A missing or malformed claim
        // gives null rather than an error.
        var command = new SubmitEpisodeCommand(
            ClientSystemName: request.ClientSystemName,
            ClientSystemVersion: request.ClientSystemVersion,
            ClientInstanceId: request.ClientInstanceId,
            WorkflowType: request.WorkflowType,
            WorkflowGoal: request.WorkflowGoal,
            WorkflowPhase: request.WorkflowPhase,
            AgentId: request.AgentId,
            AgentType: request.AgentType,
            StepName: request.StepName,
            TaskDescription: request.TaskDescription,
            Situation: request.Situation,
            Options: request.Options,
            DecisionChosenOption: request.DecisionChosenOption,
            DecisionReasoning: request.DecisionReasoning,
            EscalationType: request.EscalationType,
            DebateTrace: request.DebateTrace,
            DomainTags: request.DomainTags,
            PatId: Guid.TryParse(User.FindFirst("pat_id")?.Value, out var patId) ? patId : null);

        // The result's episode id and quality are echoed in the 201 body.
        var result = await _episodeService.SubmitAsync(command, ct);

        // The Location names the Get endpoint of the new episode.
        return CreatedAtRoute("GetAgentEpisode", new { id = result.EpisodeId }, new SubmitEpisodeResponse
        {
            EpisodeId = result.EpisodeId,
            Quality = result.Quality.ToString().ToLower()
        });
    }

    /// <summary>Updates the outcome of an existing episode.</summary>
    [HttpPatch("{id:guid}/outcome")]
    [Authorize(Policy = "EpisodesWrite")]
    public async Task<IActionResult> PatchOutcome(
        Guid id,
        [FromBody] UpdateOutcomeRequest request,
        CancellationToken ct)
    {
        // Nothing is validated here, so the command carries the outcome values exactly as the body
        // holds them, nulls included.
        var command = new UpdateOutcomeCommand(
            OutcomeResult: request.OutcomeResult,
            OutcomeDescription: request.OutcomeDescription,
            OutcomeMetrics: request.OutcomeMetrics,
            OutcomeObservedAt: request.OutcomeObservedAt);

        // False from the service means no episode matched the id, giving 404. Success gives 204
        // with no body.
        var updated = await _episodeService.UpdateOutcomeAsync(id, command, ct);
        return updated
            ? NoContent()
            : NotFound(new { error = $"Episode {id} not found." });
    }
}
