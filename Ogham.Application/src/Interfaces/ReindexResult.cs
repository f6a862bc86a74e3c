/*
 * Immutable record of episodes and insights indexed, error count, elapsed milliseconds and an
 * optional message.
 */
namespace Ogham.Application.Interfaces;

public record ReindexResult(
    int EpisodesIndexed,
    int InsightsIndexed,
    int Errors,
    long DurationMs,
    string? ErrorMessage = null);
