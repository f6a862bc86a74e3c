namespace Ogham.Application.Results;

/// <summary>
/// Episode→Insight link result.
/// </summary>
public record EpisodeInsightLink(
    Guid EpisodeId,
    Guid InsightId);
