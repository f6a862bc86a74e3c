/*
 * Condensed query record with only counts, top final score, latency and mode, without filters or
 * per-insight scores.
 */
namespace Ogham.Application.Results;

public record QueryLogListItem(
    Guid Id,
    DateTime Timestamp,
    Guid? PatId,
    string ClientSystemName,
    string ClientInstanceId,
    string Situation,
    int CandidateCount,
    int ReturnedCount,
    float? TopFinalScore,
    int TotalLatencyMs,
    string Mode
);
