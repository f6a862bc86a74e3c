using Ogham.Domain.Entities;

namespace Ogham.Application.Services;

/// <summary>
/// Lines are joined with newlines and blank parts are skipped, so a missing field leaves no empty
/// line to change the vector.
/// </summary>
public static class EmbeddingText
{
    // Keywords participate in the embedding so concrete terms shift the vector toward matching
    // queries.
    public static string ForInsight(Insight insight) =>
        string.Join("\n", new[] { insight.SituationPattern, insight.Recommendation, insight.Keywords }
            .Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>
    /// The episode text uses the same fields the prompt shows, so an episode's vector compares with
    /// that of the insight derived from it.
    /// </summary>
    public static string ForEpisode(Episode episode) =>
        string.Join("\n", new[]
            {
                episode.Situation,
                episode.DecisionChosenOption,
                episode.DecisionReasoning
            }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
}
