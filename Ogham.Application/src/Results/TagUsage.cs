/*
 * Pairs a tag with the number of episodes counted for it.
 */
namespace Ogham.Application.Results;

public record TagUsage(string Tag, int EpisodeCount);
