/*
 * Observed result of an episode decision: success, failure or partial.
 */
namespace Ogham.Domain.Enums;

public enum OutcomeResult
{
    Success,
    Failure,
    Partial
}
