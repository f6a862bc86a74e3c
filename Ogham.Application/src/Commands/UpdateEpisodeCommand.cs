/*
 * Immutable record carrying an episode's editable fields (situation, decision, escalation, tags)
 * plus the client system name.
 */
using Ogham.Domain.Enums;

namespace Ogham.Application.Commands;

public record UpdateEpisodeCommand(
    string ClientSystemName,
    string Situation,
    string DecisionChosenOption,
    string DecisionReasoning,
    EscalationType EscalationType,
    List<string> Tags);
