/*
 * Records one action on an insight: what was done, by which actor, when, and an optional comment.
 */
using Ogham.Domain.Enums;

namespace Ogham.Domain.Entities;

public class InsightAuditLog
{
    public Guid Id { get; set; }
    public Guid InsightId { get; set; }
    public AuditAction Action { get; set; }
    public string Actor { get; set; } = string.Empty;
    public string? Comment { get; set; }
    public DateTime OccurredAt { get; set; }

    // Navigation
    public Insight Insight { get; set; } = null!;
}
