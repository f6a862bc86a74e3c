/*
 * How an episode's decision was escalated; Autonomous is the entity default.
 */
namespace Ogham.Domain.Enums;

public enum EscalationType
{
    Autonomous,
    Debate,
    Human
}
