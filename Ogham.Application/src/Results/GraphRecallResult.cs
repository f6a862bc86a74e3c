namespace Ogham.Application.Results;

/// <summary>
/// Insights and episodes recalled for a graph, with the links between the returned ones.
/// </summary>
public record GraphRecallResult(
    List<InsightMatch> Insights,
    List<EpisodeMatch> Episodes,
    List<EpisodeInsightLink> Links);
