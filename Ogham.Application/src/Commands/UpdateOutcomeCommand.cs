/*
 * Input for IEpisodeService.UpdateOutcomeAsync; OutcomeObservedAt is nullable, so the observation
 * time may be left out.
 */
using Ogham.Domain.Enums;

namespace Ogham.Application.Commands;

public record UpdateOutcomeCommand(
    OutcomeResult OutcomeResult,
    string OutcomeDescription,
    Dictionary<string, string> OutcomeMetrics,
    DateTime? OutcomeObservedAt);
