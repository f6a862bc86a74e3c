/*
 * Input for IInsightService.ValidateAsync; CorrectedRecommendation is nullable and may be omitted.
 */
namespace Ogham.Application.Commands;

public record ValidateInsightCommand(
    string? CorrectedRecommendation,
    string Actor);
