/*
 * Scope level of an insight: strategic, tactical or operational.
 */
namespace Ogham.Domain.Enums;

public enum InsightCategory
{
    Strategic,
    Tactical,
    Operational
}
