/*
 * Immutable record holding an insight query's situation text, client identity, filters, limit and
 * score thresholds.
 */
using Ogham.Domain.Enums;

namespace Ogham.Application.Commands;

/// <summary>
/// The last three parameters are optional and default to null, true and null.
/// </summary>
public record QueryCommand(
    string Situation,
    string ClientSystemName,
    string ClientInstanceId,
    List<string> FilterTags,
    InsightCategory? FilterCategory,
    List<InsightStatus> FilterStatus,
    EscalationType? FilterEscalationType,
    int? Limit,
    float? MinEffectiveScore,
    Guid? PatId = null,
    bool FairUseApplies = true,
    float? SemanticSimilarityThreshold = null);
