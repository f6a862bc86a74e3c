/*
 * Records a usage rating against an insight and feeds it back into the insight's scores. It loads
 * the insight with its tags and earlier feedback, adds a feedback row, nudges confidence by a step
 * set by the rating, asks the insight service to recompute relevance, and adds an audit entry.
 * Pending changes are saved with one SaveChangesAsync call at the end.
 */
using Microsoft.EntityFrameworkCore;
using Ogham.Application.Commands;
using Ogham.Application.Configuration;
using Ogham.Application.Interfaces;
using Ogham.Domain.Entities;
using Ogham.Domain.Enums;

namespace Ogham.Application.Services;

public sealed class FeedbackService : IFeedbackService
{
    private readonly IOghamDb _db;
    private readonly IInsightService _insightService;
    private readonly OghamConfig _config;

    public FeedbackService(IOghamDb db, IInsightService insightService, OghamConfig config)
    {
        _db = db;
        _insightService = insightService;
        _config = config;
    }

    public async Task<bool> SubmitFeedbackAsync(Guid insightId, SubmitFeedbackCommand command, CancellationToken ct = default)
    {
        // Tags and earlier feedback are loaded along with the insight, so the object handed to
        // RecalculateRelevanceScoreAsync carries them.
        var insight = await _db.Insights
            .Include(i => i.InsightTags).ThenInclude(it => it.Tag)
            .Include(i => i.UsageFeedbacks)
            .FirstOrDefaultAsync(i => i.Id == insightId, ct);

        // An unknown id returns false before anything is added to the context.
        if (insight is null) return false;

        var feedback = new InsightUsageFeedback
        {
            Id = Guid.NewGuid(),
            InsightId = insightId,
            Rating = command.Rating,
            ClientSystemName = command.ClientSystemName,
            Comment = command.Comment,
            CreatedAt = DateTime.UtcNow,
            PatId = command.PatId,
            QueryLogId = command.QueryLogId
        };

        _db.InsightUsageFeedbacks.Add(feedback);

        // Partial, and any rating not listed, leaves confidence unchanged; the feedback row is
        // still stored.
        float confidenceAdjustment = command.Rating switch
        {
            UsageFeedbackRating.Helpful => 0.02f,
            UsageFeedbackRating.Partial => 0.00f,
            UsageFeedbackRating.NotRelevant => -0.02f,
            UsageFeedbackRating.Counterproductive => -0.05f,
            _ => 0f
        };

        // Ratings move confidence by fixed steps and clamp to 0..1, so ratings past a bound are
        // lost: an item at 0.99 rated Helpful stays at 1.0, and one at 0.03 rated
        // Counterproductive drops to 0, not -0.02.
        insight.Confidence = Math.Clamp(insight.Confidence + confidenceAdjustment, 0f, 1f);

        // Adding the row to the loaded collection lets the recalculation see the new rating before
        // saving.
        insight.UsageFeedbacks.Add(feedback);
        await _insightService.RecalculateRelevanceScoreAsync(insight, ct);

        // Audit log
        _db.InsightAuditLogs.Add(new InsightAuditLog
        {
            Id = Guid.NewGuid(),
            InsightId = insightId,
            Action = AuditAction.FeedbackReceived,
            Actor = command.ClientSystemName ?? "anonymous",
            Comment = command.Comment,
            OccurredAt = DateTime.UtcNow
        });

        // The feedback row, confidence change and audit entry are saved together here.
        await _db.SaveChangesAsync(ct);
        return true;
    }
}
