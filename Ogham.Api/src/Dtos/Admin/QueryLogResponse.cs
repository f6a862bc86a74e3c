/*
 * Holds the admin views of logged queries. One is a compact row for the list page. The other is a
 * full record with the request's filters, counts, latencies and per-insight scores.
 */
namespace Ogham.Api.Dtos.Admin;

/// <summary>List-view row for the Query Log page.</summary>
public sealed class QueryLogListItemDto
{
    public Guid Id { get; set; }
    public DateTime Timestamp { get; set; }
    public Guid? PatId { get; set; }
    public string? ClientSystemName { get; set; }
    public string? ClientInstanceId { get; set; }
    public string Situation { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public int CandidateCount { get; set; }
    public int ReturnedCount { get; set; }
    /// <summary>
    /// Nullable, so a row can have no top score.
    /// </summary>
    public float? TopFinalScore { get; set; }
    public int TotalLatencyMs { get; set; }
}

/// <summary>Detailed view of a single query log entry.</summary>
public sealed class QueryLogDetailDto
{
    public Guid Id { get; set; }
    public DateTime Timestamp { get; set; }
    public Guid? PatId { get; set; }
    public string? ClientSystemName { get; set; }
    public string? ClientInstanceId { get; set; }
    public string Situation { get; set; } = string.Empty;
    public List<string>? FilterTags { get; set; }
    public string? FilterCategory { get; set; }
    public List<string>? FilterStatus { get; set; }
    public string Mode { get; set; } = string.Empty;
    public int? RequestedLimit { get; set; }
    /// <summary>
    /// Nullable, like the other filter and limit fields, so a request that set no value is stored
    /// as null.
    /// </summary>
    public float? MinEffectiveScore { get; set; }
    public int CandidateCount { get; set; }
    public int ReturnedCount { get; set; }
    public int PendingOutcomesCount { get; set; }
    /// <summary>
    /// Embedding latency may be absent, while total latency is always set, both in milliseconds.
    /// </summary>
    public int? EmbeddingLatencyMs { get; set; }
    public int TotalLatencyMs { get; set; }
    /// <summary>
    /// One entry per returned insight, each with its final, semantic-similarity and effective
    /// scores.
    /// </summary>
    public List<QueryLogInsightDto> ReturnedInsights { get; set; } = new();
}

/// <summary>A returned insight with its score breakdown.</summary>
public sealed class QueryLogInsightDto
{
    public Guid InsightId { get; set; }
    public float FinalScore { get; set; }
    public float SemanticSimilarity { get; set; }
    public float EffectiveScore { get; set; }
}
