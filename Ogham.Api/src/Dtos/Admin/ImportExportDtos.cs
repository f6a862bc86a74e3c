/*
 * Defines the JSON shapes for bulk transfer: an ImportRequest whose episode and insight sections
 * are both optional, and an ExportResponse whose two lists default to empty and whose timestamp
 * defaults to creation time. Both directions share EpisodeExportDto and InsightExportDto, which
 * hold only a subset of each record and flatten enums such as category, status, quality and
 * escalation type into strings.
 */
namespace Ogham.Api.Dtos.Admin;

/// <summary>
/// Import data containing episodes and insights.
/// </summary>
public sealed class ImportRequest
{
    /// <summary>
    /// Nullable, so an omitted section deserializes as null and can be told apart from an empty
    /// array.
    /// </summary>
    public List<EpisodeExportDto>? Episodes { get; set; }
    public List<InsightExportDto>? Insights { get; set; }
}

/// <summary>
/// Export response containing all episodes and/or insights.
/// </summary>
public sealed class ExportResponse
{
    public List<EpisodeExportDto> Episodes { get; set; } = new();
    public List<InsightExportDto> Insights { get; set; } = new();
    /// <summary>
    /// Defaults to the UTC time the object is constructed, so it marks when the response was built
    /// unless it is overwritten.
    /// </summary>
    public DateTime ExportedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Episode export DTO.
/// </summary>
public sealed class EpisodeExportDto
{
    public Guid Id { get; set; }
    public string ClientSystemName { get; set; } = string.Empty;
    public string Situation { get; set; } = string.Empty;
    public string DecisionChosenOption { get; set; } = string.Empty;
    public string DecisionReasoning { get; set; } = string.Empty;
    public string EscalationType { get; set; } = string.Empty;
    public string Quality { get; set; } = string.Empty;
    public string DistillationStatus { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = new();
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Insight export DTO.
/// </summary>
public sealed class InsightExportDto
{
    public Guid Id { get; set; }
    public string Category { get; set; } = string.Empty;
    public string SituationPattern { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;
    public float Confidence { get; set; }
    public float RelevanceScore { get; set; }
    public string Status { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = new();
    public DateTime CreatedAt { get; set; }
}
