/*
 * Join entity pairing one Episode with one Insight through their two ids.
 */
namespace Ogham.Domain.Entities;

public class EpisodeInsight
{
    public Guid EpisodeId { get; set; }
    public Guid InsightId { get; set; }

    public Episode Episode { get; set; } = null!;
    public Insight Insight { get; set; } = null!;
}
