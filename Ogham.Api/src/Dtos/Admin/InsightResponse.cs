/*
 * Plain data shapes returned by the admin surface. One class carries an insight's text, its three
 * scores, status, access count, tags, source-episode count and timestamps; the other carries one
 * audit-log entry with its action, actor, optional comment and time. Neither class contains logic,
 * and the string and list properties start empty instead of null.
 */
namespace Ogham.Api.Dtos.Admin;

/// <summary>
/// Response DTO for an insight.
/// </summary>
public class InsightResponse
{
    public Guid Id { get; set; }
    public string Category { get; set; } = string.Empty;
    public string SituationPattern { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;
    public float Confidence { get; set; }
    public float RelevanceScore { get; set; }
    public float EffectiveScore { get; set; }
    public string Status { get; set; } = string.Empty;
    public int AccessCount { get; set; }
    public List<string> Tags { get; set; } = new();
    public int SourceEpisodeCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastAccessedAt { get; set; }
}

/// <summary>
/// One entry of an insight's audit log.
/// </summary>
public sealed class AuditLogEntryDto
{
    public Guid Id { get; set; }
    public string Action { get; set; } = string.Empty;
    public string Actor { get; set; } = string.Empty;
    public string? Comment { get; set; }
    public DateTime OccurredAt { get; set; }
}
