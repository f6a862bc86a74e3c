/*
 * QueryLog records one insight query: the optional token and client that asked, the situation and
 * mode, the filters and limit sent, and the counts of candidates, returned results and pending
 * outcomes. It also keeps latencies in milliseconds and a per-insight score breakdown of what came
 * back.
 */
namespace Ogham.Domain.Entities;

public class QueryLog
{
    public Guid Id { get; set; }
    public DateTime Timestamp { get; set; }

    public Guid? PatId { get; set; }
    public PersonalAccessToken? Pat { get; set; }
    public string? ClientSystemName { get; set; }
    public string? ClientInstanceId { get; set; }

    public string Situation { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;

    public List<string>? FilterTags { get; set; }
    public string? FilterCategory { get; set; }
    public List<string>? FilterStatus { get; set; }
    public int? RequestedLimit { get; set; }
    public float? MinEffectiveScore { get; set; }

    public int CandidateCount { get; set; }
    public int ReturnedCount { get; set; }
    public int PendingOutcomesCount { get; set; }
    public int? EmbeddingLatencyMs { get; set; }
    public int TotalLatencyMs { get; set; }

    public List<QueryLogInsight> ReturnedInsights { get; set; } = new List<QueryLogInsight>();
}

/// <summary>
/// Score snapshot for one returned insight, kept as a record with init-only values.
/// </summary>
public record QueryLogInsight
{
    public Guid InsightId { get; init; }
    public float FinalScore { get; init; }
    public float SemanticSimilarity { get; init; }
    public float EffectiveScore { get; init; }
}
