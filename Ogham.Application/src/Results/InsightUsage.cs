/*
 * Pairs an insight's id and situation pattern with its access count.
 */
namespace Ogham.Application.Results;

public record InsightUsage(Guid InsightId, string SituationPattern, int AccessCount);
