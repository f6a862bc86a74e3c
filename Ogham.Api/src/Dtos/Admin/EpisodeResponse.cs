/*
 * Returns one episode to admin callers in full: the client, workflow and agent context it was
 * submitted with, the situation, options and decision, any debate trace, the outcome and human
 * feedback fields, and its quality, distillation status, tags and linked insight IDs. Enum-like
 * values such as EscalationType, Quality and DistillationStatus travel as plain strings, while
 * Options and DebateTrace reuse the domain value objects directly. Most context, outcome and
 * feedback fields are nullable, so a client sees null where no value is held.
 */
using Ogham.Domain.ValueObjects;

namespace Ogham.Api.Dtos.Admin;

/// <summary>
/// Response DTO for an episode with full details.
/// </summary>
public sealed class EpisodeResponse
{
    public Guid Id { get; set; }
    public string ClientSystemName { get; set; } = string.Empty;
    public string? ClientSystemVersion { get; set; }
    public string? ClientInstanceId { get; set; }
    public string? WorkflowType { get; set; }
    public string? WorkflowGoal { get; set; }
    public string? WorkflowPhase { get; set; }
    public string? AgentId { get; set; }
    public string? AgentType { get; set; }
    public string? StepName { get; set; }
    public string? TaskDescription { get; set; }
    public string Situation { get; set; } = string.Empty;
    public List<EpisodeOption>? Options { get; set; }
    public string DecisionChosenOption { get; set; } = string.Empty;
    public string DecisionReasoning { get; set; } = string.Empty;
    public string EscalationType { get; set; } = string.Empty;
    public DebateTrace? DebateTrace { get; set; }
    public string? OutcomeResult { get; set; }
    public string? OutcomeDescription { get; set; }
    public Dictionary<string, string>? OutcomeMetrics { get; set; }
    public DateTime? OutcomeObservedAt { get; set; }
    public string? HumanFeedbackRating { get; set; }
    public string? HumanFeedbackComment { get; set; }
    public DateTime? HumanFeedbackTimestamp { get; set; }
    public string? HumanFeedbackReviewer { get; set; }
    public string Quality { get; set; } = string.Empty;
    public string DistillationStatus { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = new();
    /// <summary>
    /// Starts empty, so an episode linked to no insight yields an empty array rather than null.
    /// </summary>
    public List<Guid> InsightIds { get; set; } = new();
    public DateTime CreatedAt { get; set; }
}
