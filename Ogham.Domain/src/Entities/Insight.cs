/*
 * Insight holds a recommendation for a situation pattern, with a category, optional keywords and
 * two float scores, starting in the Proposed status. Its collections link it to the episodes
 * behind it, its tags, an audit trail and usage feedback. AccessCount and LastAccessedAt count
 * hits and record the latest one, and an optional embedding can be attached.
 */
using Ogham.Domain.Enums;

namespace Ogham.Domain.Entities;

public class Insight
{
    public Guid Id { get; set; }
    public string SituationPattern { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;
    public InsightCategory Category { get; set; }
    public string? Keywords { get; set; }

    // Scoring
    public float Confidence { get; set; }
    /// <summary>
    /// Confidence and RelevanceScore are plain floats, and no range is enforced on either here.
    /// </summary>
    public float RelevanceScore { get; set; }

    public InsightStatus Status { get; set; } = InsightStatus.Proposed;

    // Hit counter for fading analysis
    public int AccessCount { get; set; }

    // Tags (hot and cold patterns)
    public ICollection<InsightTag> InsightTags { get; set; } = new List<InsightTag>();

    public DateTime CreatedAt { get; set; }
    public DateTime? LastAccessedAt { get; set; }

    // Embedding — nullable until the pipeline runs
    public float[]? Embedding { get; set; }

    // Navigation
    public ICollection<EpisodeInsight> EpisodeInsights { get; set; } = new List<EpisodeInsight>();
    public ICollection<InsightAuditLog> AuditLogs { get; set; } = new List<InsightAuditLog>();
    public ICollection<InsightUsageFeedback> UsageFeedbacks { get; set; } = new List<InsightUsageFeedback>();
}
