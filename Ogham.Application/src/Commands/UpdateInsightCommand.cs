/*
 * Input for IInsightService.UpdateAsync: the new insight fields plus the acting Actor.
 */
using Ogham.Domain.Enums;

namespace Ogham.Application.Commands;

public record UpdateInsightCommand(
    InsightCategory Category,
    string SituationPattern,
    string Recommendation,
    float Confidence,
    List<string> Tags,
    string Actor);
