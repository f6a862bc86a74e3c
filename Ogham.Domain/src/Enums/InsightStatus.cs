/*
 * Lifecycle state of an insight; new Insight objects default to Proposed.
 */
namespace Ogham.Domain.Enums;

public enum InsightStatus
{
    Proposed,
    Validated,
    Fading,
    Invalidated
}
