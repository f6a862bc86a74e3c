/*
 * Join row linking one Episode to one Tag through both ids.
 */
namespace Ogham.Domain.Entities;

public class EpisodeTag
{
    public Guid EpisodeId { get; set; }
    public Guid TagId { get; set; }

    public Episode Episode { get; set; } = null!;
    public Tag Tag { get; set; } = null!;
}
