/*
 * Debate record for an episode: a list of rounds, each with a round number, participant and
 * argument.
 */
namespace Ogham.Domain.ValueObjects;

public sealed class DebateTrace
{
    public List<DebateRound> Rounds { get; set; } = [];
}

public sealed class DebateRound
{
    public int RoundNumber { get; set; }
    public string Participant { get; set; } = string.Empty;
    public string Argument { get; set; } = string.Empty;
}
