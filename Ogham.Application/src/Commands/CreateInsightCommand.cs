/*
 * Immutable record carrying category, situation pattern, recommendation, confidence, tags and
 * actor for creating an insight.
 */
using Ogham.Domain.Enums;

namespace Ogham.Application.Commands;

public record CreateInsightCommand(
    InsightCategory Category,
    string SituationPattern,
    string Recommendation,
    float Confidence,
    List<string> Tags,
    string Actor);
