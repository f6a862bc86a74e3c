/*
 * Exposes three MCP tools that record decision episodes, read one back in full and attach an
 * outcome to one. Each tool returns a JSON string in every case: first the scope check from
 * McpScopeGuard, then parsing of string arguments into enums and GUIDs, then a single
 * IEpisodeService call whose result is projected into an anonymous object and serialized. Bad
 * input, missing scope and not-found cases come back as an object with one "error" field, not as
 * exceptions. The class keeps no state between calls beyond its two injected dependencies.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Server;
using Ogham.Application.Commands;
using Ogham.Application.Interfaces;
using Ogham.Domain.Enums;

namespace Ogham.Api.Mcp.Agent;

/// <summary>
/// MCP tools for episode submission and outcome tracking.
/// </summary>
[McpServerToolType]
public sealed class EpisodeMcpTools
{
    private readonly IEpisodeService _episodeService;
    /// <summary>
    /// Read on each call, both for the scope check and for the caller's "pat_id" claim. When
    /// HttpContext is null, McpScopeGuard lets the call through and no PAT id is found.
    /// </summary>
    private readonly IHttpContextAccessor _http;

    public EpisodeMcpTools(IEpisodeService episodeService, IHttpContextAccessor http)
    {
        _episodeService = episodeService;
        _http = http;
    }

    [McpServerTool(Name = "submit_episode")]
    [Description("Submit a decision episode for storage and distillation. Returns episodeId and quality ('complete' or 'incomplete').")]
    public async Task<string> SubmitEpisodeAsync(
        [Description("Name of the submitting system (required)")] string clientSystemName,
        [Description("The decision situation — what context led to this decision")] string situation,
        [Description("What option was chosen")] string decisionChosenOption,
        [Description("Why this option was chosen")] string decisionReasoning,
        [Description("Escalation type: autonomous, debate, or human")] string escalationType,
        [Description("Domain tags (comma-separated) — required for 'complete' quality")] string domainTags = "",
        [Description("Optional system version")] string? clientSystemVersion = null,
        [Description("Optional client instance ID")] string? clientInstanceId = null,
        [Description("Optional workflow type")] string? workflowType = null,
        [Description("Optional workflow goal")] string? workflowGoal = null,
        [Description("Optional workflow phase")] string? workflowPhase = null,
        [Description("Optional agent ID")] string? agentId = null,
        [Description("Optional agent type")] string? agentType = null,
        [Description("Optional step name")] string? stepName = null,
        [Description("Optional task description")] string? taskDescription = null,
        CancellationToken ct = default)
    {
        // A null result means the call may go ahead: there is no HttpContext, or the caller holds
        // this scope or "admin". A non-null result is already a serialized error and becomes the
        // tool's reply.
        var scopeError = McpScopeGuard.Require(_http, "episodes:write");
        if (scopeError is not null) return scopeError;

        // The parse ignores case, so "Debate" and "DEBATE" both parse. An unknown value stops the
        // call before anything is stored.
        if (!Enum.TryParse<EscalationType>(escalationType, ignoreCase: true, out var esc))
            return System.Text.Json.JsonSerializer.Serialize(new { error = $"Unknown escalationType '{escalationType}'. Valid: autonomous, debate, human." });

        // Empty pieces are dropped and the rest trimmed. For example, " ops, ,risk " becomes
        // ["ops", "risk"], and the default "" becomes an empty list.
        var tags = domainTags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        // The caller's PAT id is optional. A missing or non-GUID "pat_id" claim leaves it null and
        // does not fail the submission.
        Guid? contributorPatId = null;
        var patIdStr = _http.HttpContext?.User?.FindFirst("pat_id")?.Value;
        if (!string.IsNullOrEmpty(patIdStr) && Guid.TryParse(patIdStr, out var parsedPatId))
            contributorPatId = parsedPatId;

        // Options and DebateTrace are always null, since this tool has no parameters for them.
        var cmd = new SubmitEpisodeCommand(
            ClientSystemName:       clientSystemName,
            ClientSystemVersion:    clientSystemVersion,
            ClientInstanceId:       clientInstanceId,
            WorkflowType:           workflowType,
            WorkflowGoal:           workflowGoal,
            WorkflowPhase:          workflowPhase,
            AgentId:                agentId,
            AgentType:              agentType,
            StepName:               stepName,
            TaskDescription:        taskDescription,
            Situation:              situation,
            Options:                null,
            DecisionChosenOption:   decisionChosenOption,
            DecisionReasoning:      decisionReasoning,
            EscalationType:         esc,
            DebateTrace:            null,
            DomainTags:             tags,
            PatId:                  contributorPatId);

        var result = await _episodeService.SubmitAsync(cmd, ct);

        // Quality is lower-cased, so the reply carries values such as "complete" rather than the
        // enum's casing.
        var output = new { episodeId = result.EpisodeId, quality = result.Quality.ToString().ToLower() };
        return System.Text.Json.JsonSerializer.Serialize(output);
    }

    [McpServerTool(Name = "get_episode")]
    [Description("Retrieve a single episode in full — situation, options, decision, reasoning, outcome, tags, linked insight IDs. Cheap point read — not counted (no QueryLog).")]
    public async Task<string> GetEpisodeAsync(
        [Description("Episode ID (GUID)")] string episodeId,
        CancellationToken ct = default)
    {
        var scopeError = McpScopeGuard.Require(_http, "episodes:read");
        if (scopeError is not null) return scopeError;

        // A malformed id is rejected here, before the service is called.
        if (!Guid.TryParse(episodeId, out var eid))
            return System.Text.Json.JsonSerializer.Serialize(new { error = $"Invalid episodeId '{episodeId}'." });

        var episode = await _episodeService.GetAsync(eid, ct);
        // The service signals a missing episode with null, which becomes an error object here.
        if (episode is null)
            return System.Text.Json.JsonSerializer.Serialize(new { error = $"Episode {eid} not found." });

        // Enum values are lower-cased. A null OutcomeResult is serialized as null. Tags are taken
        // through each EpisodeTag's Tag.Value, and insight ids through EpisodeInsights. Both are
        // lazy selections, so they are enumerated during serialization.
        var output = new
        {
            id                  = episode.Id,
            clientSystemName     = episode.ClientSystemName,
            situation           = episode.Situation,
            options             = episode.Options,
            decisionChosenOption = episode.DecisionChosenOption,
            decisionReasoning   = episode.DecisionReasoning,
            escalationType      = episode.EscalationType.ToString().ToLower(),
            outcomeResult        = episode.OutcomeResult?.ToString().ToLower(),
            outcomeDescription   = episode.OutcomeDescription,
            outcomeObservedAt    = episode.OutcomeObservedAt,
            quality             = episode.Quality.ToString().ToLower(),
            tags                = episode.EpisodeTags.Select(et => et.Tag.Value),
            insightIds          = episode.EpisodeInsights.Select(ei => ei.InsightId),
            createdAt           = episode.CreatedAt
        };

        return System.Text.Json.JsonSerializer.Serialize(output);
    }

    [McpServerTool(Name = "update_outcome")]
    [Description("Add or update the outcome of a previously submitted episode.")]
    public async Task<string> UpdateOutcomeAsync(
        [Description("Episode ID (GUID)")] string episodeId,
        [Description("Outcome result: success, failure, or partial")] string outcomeResult,
        [Description("Optional outcome description")] string? outcomeDescription = null,
        [Description("Optional observed-at datetime (ISO 8601)")] string? outcomeObservedAt = null,
        CancellationToken ct = default)
    {
        // Changing an outcome needs the same "episodes:write" scope as submitting an episode.
        var scopeError = McpScopeGuard.Require(_http, "episodes:write");
        if (scopeError is not null) return scopeError;

        if (!Guid.TryParse(episodeId, out var eid))
            return System.Text.Json.JsonSerializer.Serialize(new { error = $"Invalid episodeId '{episodeId}'." });

        // Like escalationType, the parse ignores case.
        if (!Enum.TryParse<OutcomeResult>(outcomeResult, ignoreCase: true, out var result))
            return System.Text.Json.JsonSerializer.Serialize(new { error = $"Unknown outcomeResult '{outcomeResult}'. Valid: success, failure, partial." });

        // The observed-at time is optional. A blank value, or one DateTime.TryParse rejects, is
        // dropped to null without an error, and the outcome is still updated.
        DateTime? observedAt = null;
        if (!string.IsNullOrEmpty(outcomeObservedAt) && DateTime.TryParse(outcomeObservedAt, out var parsed))
            observedAt = parsed;

        // The third argument is always null, since the tool has no parameter for it.
        var cmd = new UpdateOutcomeCommand(result, outcomeDescription, null, observedAt);
        // A false result is reported with the same "not found" error shape that get_episode uses.
        var updated = await _episodeService.UpdateOutcomeAsync(eid, cmd, ct);

        return updated
            ? System.Text.Json.JsonSerializer.Serialize(new { updated = true })
            : System.Text.Json.JsonSerializer.Serialize(new { error = $"Episode {eid} not found." });
    }
}
