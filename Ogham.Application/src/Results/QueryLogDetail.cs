/*
 * Positional records carry one logged query in full: who asked, its filters and limits, candidate
 * and returned counts, each returned insight's scores, and latencies.
 */
namespace Ogham.Application.Results;

public record QueryLogDetail(
    Guid Id,
    DateTime Timestamp,
    Guid? PatId,
    string ClientSystemName,
    string ClientInstanceId,
    string Situation,
    List<string>? FilterTags,
    string? FilterCategory,
    List<string>? FilterStatus,
    int? RequestedLimit,
    float? MinEffectiveScore,
    int CandidateCount,
    int ReturnedCount,
    List<QueryLogInsightItem> ReturnedInsights,
    int PendingOutcomesCount,
    int? EmbeddingLatencyMs,
    int TotalLatencyMs,
    string Mode
);

/// <summary>
/// Scores for one returned insight; record equality compares the ReturnedInsights list by
/// reference, not by its items.
/// </summary>
public record QueryLogInsightItem(
    Guid InsightId,
    float FinalScore,
    float SemanticSimilarity,
    float EffectiveScore
);
