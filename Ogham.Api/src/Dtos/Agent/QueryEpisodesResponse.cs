namespace Ogham.Api.Dtos.Agent;

/// <summary>
/// Response for query-episodes — episode references with raw context.
/// </summary>
public sealed class QueryEpisodesResponse
{
    /// <summary>
    /// Never null. Empty when nothing matches.
    /// </summary>
    public List<EpisodeMatchDto> Episodes { get; set; } = new();

    /// <summary>
    /// ID of the logged retrieval attempt, to be handed back when submitting
    /// feedback on the returned episodes. Null when no attempt was logged.
    /// </summary>
    public Guid? QueryLogId { get; set; }
}

/// <summary>
/// An episode match carrying episode data plus normalized retrieval metadata.
/// </summary>
public sealed class EpisodeMatchDto
{
    /// <summary>Episode identifier.</summary>
    public Guid EpisodeId { get; set; }

    /// <summary>Situation description.</summary>
    public string Situation { get; set; } = string.Empty;

    /// <summary>Chosen option.</summary>
    public string DecisionChosenOption { get; set; } = string.Empty;

    /// <summary>Outcome result, or null.</summary>
    public string? OutcomeResult { get; set; }

    /// <summary>Attached tags.</summary>
    public List<string> Tags { get; set; } = new();

    /// <summary>Relevance score (0.0–1.0).</summary>
    public float MatchRelevanceScore { get; set; }

    /// <summary>Relevance divided by the top match's relevance (0.0–1.0).</summary>
    public float NormalizedRelevance { get; set; }

    /// <summary>Quality score.</summary>
    public float QualityScore { get; set; }

    /// <summary>Rank in the result set.</summary>
    public int Rank { get; set; }
}
