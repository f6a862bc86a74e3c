namespace Ogham.Api.Dtos.Agent;

/// <summary>
/// Response from query-insights with ranked results.
/// </summary>
public sealed class QueryResponse
{
    /// <summary>
    /// Never null. An empty list means no insight matched.
    /// </summary>
    public List<InsightMatchDto> Insights { get; set; } = new();

    /// <summary>
    /// Past episodes that never had an outcome reported back, letting the
    /// calling agent recognize a gap in the feedback loop.
    /// </summary>
    public List<PendingOutcomeDto> PendingOutcomes { get; set; } = new();

    /// <summary>ID of the logged query, to link feedback to it. Null when the log write failed.</summary>
    public Guid? QueryLogId { get; set; }

    /// <summary>Set when fair use reduced this answer.</summary>
    public Ogham.Application.Results.FairUseInfo? FairUse { get; set; }
}

/// <summary>
/// An episode that still needs outcome feedback.
/// </summary>
public sealed class PendingOutcomeDto
{
    /// <summary>
    /// Identifies the episode whose outcome can still be reported through the update-outcome
    /// request.
    /// </summary>
    public Guid EpisodeId { get; set; }
    public string Situation { get; set; } = string.Empty;
    public string DecisionChosenOption { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// One ranked insight with its scores.
/// </summary>
public sealed class InsightMatchDto
{
    public Guid InsightId { get; set; }
    public string Category { get; set; } = string.Empty;
    public string SituationPattern { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;
    public float Confidence { get; set; }
    public float RelevanceScore { get; set; }
    public float EffectiveScore { get; set; }
    public string Status { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = new();
    public int SourceEpisodeCount { get; set; }
    public float FinalScore { get; set; }
    public float MatchRelevanceScore { get; set; }
    public float QualityScore { get; set; }
}
