/*
 * One option an episode weighed, with an optional reason it was discarded.
 */
namespace Ogham.Domain.ValueObjects;

public sealed class EpisodeOption
{
    public string Description { get; set; } = string.Empty;
    public string? WhyDiscarded { get; set; }
}
