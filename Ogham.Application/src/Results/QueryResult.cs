/*
 * Immutable records carry a query's response: matched insights with several scores each, episodes
 * still awaiting outcomes, and an optional log id and fair-use details. A filter record adds
 * paging for reading the query log. The records hold data only and do no validation.
 */
using Ogham.Domain.Enums;

namespace Ogham.Application.Results;

/// <summary>Filtering parameters for the query log endpoint.</summary>
public record QueryLogFilter(
    string? ClientSystemName,
    string? Tag,
    DateTime? From,
    DateTime? To,
    int Page,
    int PageSize);

/// <summary>
/// QueryLogId and FairUse default to null, so callers may leave them out.
/// </summary>
public record QueryResult(
    List<InsightMatch> Insights,
    List<PendingOutcomeItem> PendingOutcomes,
    Guid? QueryLogId = null,
    FairUseInfo? FairUse = null);

public record InsightMatch(
    Guid InsightId,
    InsightCategory Category,
    string SituationPattern,
    string Recommendation,
    float Confidence,
    float RelevanceScore,
    float EffectiveScore,
    InsightStatus Status,
    List<string> Tags,
    int SourceEpisodeCount,
    float FinalScore,
    float SemanticSimilarity,
    float LexicalScore);

public record PendingOutcomeItem(
    Guid EpisodeId,
    string Situation,
    string? DecisionChosenOption,
    DateTime CreatedAt);

public record FairUseInfo(
    bool Limited,
    float ContributorScore,
    float Threshold,
    string Hint);
