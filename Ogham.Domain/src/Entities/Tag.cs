namespace Ogham.Domain.Entities;

/// <summary>
/// A label shared by episodes and insights through their join rows.
/// </summary>
public class Tag
{
    public Guid Id { get; set; }
    public string Value { get; set; } = string.Empty;

    // Half-life override in days (null = use default). Used by fading analysis.
    public int? HalfLifeDays { get; set; }

    // Navigation
    public ICollection<EpisodeTag> EpisodeTags { get; set; } = new List<EpisodeTag>();
    public ICollection<InsightTag> InsightTags { get; set; } = new List<InsightTag>();
}
