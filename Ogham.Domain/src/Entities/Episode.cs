using Ogham.Domain.Enums;
using Ogham.Domain.ValueObjects;

namespace Ogham.Domain.Entities;

/// <summary>
/// One recorded decision by an agent: the situation, the options, the choice, and later its outcome
/// and feedback.
/// </summary>
public class Episode
{
    public Guid Id { get; set; }

    // System identification
    public string ClientSystemName { get; set; } = string.Empty;
    public string? ClientSystemVersion { get; set; }
    public string? ClientInstanceId { get; set; }

    // Workflow context
    public string? WorkflowType { get; set; }
    public string? WorkflowGoal { get; set; }
    public string? WorkflowPhase { get; set; }

    // Agent context
    public string? AgentId { get; set; }
    public string? AgentType { get; set; }
    public string? StepName { get; set; }
    public string? TaskDescription { get; set; }

    // Observation
    public string Situation { get; set; } = string.Empty;

    // Options evaluated
    public List<EpisodeOption> Options { get; set; } = null!;

    // Decision
    public string DecisionChosenOption { get; set; } = string.Empty;
    /// <summary>
    /// Left empty by default, so an unset reasoning reads as an empty string rather than null.
    /// </summary>
    public string DecisionReasoning { get; set; } = string.Empty;

    // Escalation
    public EscalationType EscalationType { get; set; } = EscalationType.Autonomous;
    /// <summary>
    /// Expected only when EscalationType is Debate; nothing here ties the two together.
    /// </summary>
    public DebateTrace? DebateTrace { get; set; }

    // Outcome (filled later)
    public OutcomeResult? OutcomeResult { get; set; }
    /// <summary>
    /// The outcome fields stay null until an outcome is reported after the decision.
    /// </summary>
    public string? OutcomeDescription { get; set; }
    public Dictionary<string, string>? OutcomeMetrics { get; set; }
    public DateTime? OutcomeObservedAt { get; set; }

    // Human feedback (optional)
    public HumanFeedbackRating? HumanFeedbackRating { get; set; }
    public string? HumanFeedbackComment { get; set; }
    /// <summary>
    /// The feedback fields are all nullable so that an episode can exist without any human review.
    /// </summary>
    public DateTime? HumanFeedbackTimestamp { get; set; }
    public string? HumanFeedbackReviewer { get; set; }

    // Tags (populated by client or distillation)
    public ICollection<EpisodeTag> EpisodeTags { get; set; } = new List<EpisodeTag>();

    // Authenticated user who submitted this episode (NULL when submitted with the shared key)
    public Guid? PatId { get; set; }

    // Quality (set from the recorded fields and tags)
    public EpisodeQuality Quality { get; set; } = EpisodeQuality.Complete;

    // Distillation
    public DistillationStatus DistillationStatus { get; set; } = DistillationStatus.Pending;
    /// <summary>
    /// No default is set here, so it stays at DateTime.MinValue unless whoever creates the episode
    /// assigns it.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    // Embedding — nullable until the pipeline runs
    public float[]? Embedding { get; set; }

    // Navigation
    public ICollection<EpisodeInsight> EpisodeInsights { get; set; } = new List<EpisodeInsight>();
}
