/*
 * Aggregate counts of episodes and insights, insight counts per state, plus top tags and most-used
 * insights.
 */
namespace Ogham.Application.Results;

public record StatsResult(
    int TotalEpisodes,
    int TotalInsights,
    int ProposedInsights,
    int ValidatedInsights,
    int FadingInsights,
    int InvalidatedInsights,
    List<TagUsage> TopTags,
    List<InsightUsage> MostUsedInsights);
