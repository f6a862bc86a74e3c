using System.ComponentModel.DataAnnotations;
using Ogham.Domain.Enums;
using Ogham.Domain.ValueObjects;

namespace Ogham.Api.Dtos.Agent;

/// <summary>
/// Request body for submitting an episode.
/// </summary>
public sealed class SubmitEpisodeRequest
{
    /// <summary>
    /// Required identity of the submitting system. Import fills it with "import" when the field is
    /// null.
    /// </summary>
    public string ClientSystemName { get; set; } = string.Empty;
    public string? ClientSystemVersion { get; set; }
    /// <summary>
    /// The optional client and workflow context below is passed as null for episodes created by
    /// import.
    /// </summary>
    public string? ClientInstanceId { get; set; }
    public string? WorkflowType { get; set; }
    public string? WorkflowGoal { get; set; }
    public string? WorkflowPhase { get; set; }
    public string? AgentId { get; set; }
    public string? AgentType { get; set; }
    public string? StepName { get; set; }
    public string? TaskDescription { get; set; }

    /// <summary>
    /// Situation description in raw prose.
    /// </summary>
    public string Situation { get; set; } = string.Empty;

    /// <summary>
    /// Alternatives considered before the final decision was made. Optional.
    /// </summary>
    public List<EpisodeOption>? Options { get; set; }

    /// <summary>The final decision, choice, or synthesized outcome.</summary>
    public string DecisionChosenOption { get; set; } = string.Empty;

    /// <summary>Plain reasoning for human reading.</summary>
    public string DecisionReasoning { get; set; } = string.Empty;

    /// <summary>How the episode was handled. Autonomous by default.</summary>
    public EscalationType EscalationType { get; set; } = EscalationType.Autonomous;

    /// <summary>Optional structured trace of a multi-agent debate that led to the decision.</summary>
    public DebateTrace? DebateTrace { get; set; }

    /// <summary>Domain tags.</summary>
    public List<string> DomainTags { get; set; } = new();
}

/// <summary>
/// Response from submit-episode with assigned ID and quality label.
/// </summary>
public sealed class SubmitEpisodeResponse
{
    public Guid EpisodeId { get; set; }
    /// <summary>
    /// Quality label assigned by the server, lower-case in exports.
    /// </summary>
    public string Quality { get; set; } = string.Empty;
}
