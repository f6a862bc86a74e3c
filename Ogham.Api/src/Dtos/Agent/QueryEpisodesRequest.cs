namespace Ogham.Api.Dtos.Agent;

/// <summary>
/// Request body for retrieving episodes as raw references, for agents doing
/// their own reasoning about past decisions rather than working with
/// synthesized insights.
/// </summary>
public sealed class QueryEpisodesRequest
{
    /// <summary>
    /// Free-text prose that retrieval matches against.
    /// </summary>
    public string Situation { get; set; } = string.Empty;

    /// <summary>
    /// Optional tag filter — only episodes matching any of these tags
    /// are considered.
    /// </summary>
    public List<string>? Tags { get; set; }

    /// <summary>
    /// Maximum number of matches to return. If null, a default applies.
    /// </summary>
    public int? Limit { get; set; }

    /// <summary>
    /// Minimum relevance threshold (0.0–1.0). If null, no threshold is applied.
    /// </summary>
    public float? MinRelevance { get; set; }
}
