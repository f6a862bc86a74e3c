using Ogham.Domain.Enums;

namespace Ogham.Domain.Entities;

/// <summary>
/// A rating left by a client after using an insight, kept apart from the human review stored on
/// episodes.
/// </summary>
public class InsightUsageFeedback
{
    public Guid Id { get; set; }
    public Guid InsightId { get; set; }
    /// <summary>
    /// Defaults to Helpful, the first member, when no rating is assigned.
    /// </summary>
    public UsageFeedbackRating Rating { get; set; }

    // Client system which submitted this feedback (e.g. "my-dashboard-ai").
    public string? ClientSystemName { get; set; }

    public string? Comment { get; set; }
    /// <summary>
    /// No default is set here, so the caller must assign it.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    // Authenticated user (NULL when submitted with the shared key)
    public Guid? PatId { get; set; }

    // Optional link to the query that led to this feedback (for traceability, graded
    // feedback ledger)
    public Guid? QueryLogId { get; set; }

    public Insight Insight { get; set; } = null!;
}
