/*
 * Scores an insight between 0 and 1 by blending exponential age decay with access count, then
 * shifting the result by summed feedback ratings and clamping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ogham.Domain.Entities;
using Ogham.Domain.Enums;

namespace Ogham.Application;

public static class RelevanceScoreCalculator
{
    private const int UsageNormThreshold = 10;

    public static float Calculate(
        Insight insight,
        IEnumerable<Tag> tags,
        IEnumerable<InsightUsageFeedback> feedbacks,
        int defaultHalfLifeDays)
    {
        // The shortest tag half-life wins, e.g. tags with 7 and 30 give 7; when no tag sets one,
        // the default is used.
        var halfLifeDays = tags.Where(t => t.HalfLifeDays.HasValue).Select(t => t.HalfLifeDays!.Value).DefaultIfEmpty(defaultHalfLifeDays).Min();
        var ageDays = (DateTime.UtcNow - insight.CreatedAt).TotalDays;
        var recency = (float)Math.Pow(0.5, ageDays / halfLifeDays);
        // Saturates at ten accesses: 5 accesses give 0.5.
        var usage = Math.Min(1f, insight.AccessCount / (float)UsageNormThreshold);
        var adjustment = 0f;
        foreach (var f in feedbacks)
            adjustment += f.Rating switch
            {
                UsageFeedbackRating.Helpful => 0.05f,
                UsageFeedbackRating.Partial => 0f,
                UsageFeedbackRating.NotRelevant => -0.05f,
                UsageFeedbackRating.Counterproductive => -0.1f,
                _ => 0f,
            };
        // Usage fills only the gap recency leaves: recency 0.5 and usage 0.5 give 0.75 before
        // feedback.
        return Math.Clamp(recency + (usage * (1f - recency)) + adjustment, 0f, 1f);
    }
}
