/*
 * Records feedback against an insight id and returns a bool outcome.
 */
using Ogham.Application.Commands;

namespace Ogham.Application.Interfaces;

public interface IFeedbackService
{
    Task<bool> SubmitFeedbackAsync(Guid insightId, SubmitFeedbackCommand command, CancellationToken ct = default);
}
