/*
 * Kinds of change recorded in an insight's audit log entries.
 */
namespace Ogham.Domain.Enums;

public enum AuditAction
{
    Created,
    EpisodeAdded,
    Validated,
    Corrected,
    Invalidated,
    FeedbackReceived
}
