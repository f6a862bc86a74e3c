using System.ComponentModel.DataAnnotations;
using Ogham.Domain.Enums;

namespace Ogham.Api.Dtos.Agent;

/// <summary>
/// Request to submit feedback for a retrieval attempt.
/// </summary>
public sealed class SubmitFeedbackRequest
{
    /// <summary>Feedback rating.</summary>
    public UsageFeedbackRating Rating { get; set; }

    /// <summary>Optional comment describing experience.</summary>
    public string? Comment { get; set; }
}
