/*
 * Immutable record for a usage-feedback rating; Comment, PatId and QueryLogId may be null.
 */
using Ogham.Domain.Enums;

namespace Ogham.Application.Commands;

public record SubmitFeedbackCommand(
    UsageFeedbackRating Rating,
    string ClientSystemName,
    string? Comment,
    Guid? PatId = null,
    Guid? QueryLogId = null);
