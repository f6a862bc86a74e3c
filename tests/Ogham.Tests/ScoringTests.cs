/*
 * Checks the pure scoring helpers without a database: how each feedback rating moves the relevance
 * score, the quality given to an episode's outcome, and which statuses the default query
 * configuration names.
 */
using Ogham.Application;
using Ogham.Application.Configuration;
using Ogham.Domain.Entities;
using Ogham.Domain.Enums;

namespace Ogham.Tests;

public class ScoringTests
{
    [Fact]
    public void Counterproductive_feedback_lowers_relevance_and_helpful_raises_it()
    {
        // The year-old insight with no accesses is the same in every call, so the relevance scores
        // differ only by the single feedback rating given.
        var insight = new Insight { CreatedAt = DateTime.UtcNow.AddDays(-365), AccessCount = 0 };
        float Score(UsageFeedbackRating r) => RelevanceScoreCalculator.Calculate(
            insight, [], [new InsightUsageFeedback { Rating = r }], 730);

        Assert.True(Score(UsageFeedbackRating.Counterproductive) < Score(UsageFeedbackRating.NotRelevant));
        Assert.True(Score(UsageFeedbackRating.NotRelevant) < Score(UsageFeedbackRating.Partial));
        Assert.True(Score(UsageFeedbackRating.Partial) < Score(UsageFeedbackRating.Helpful));
    }

    [Fact]
    public void Episode_quality_follows_outcome()
    {
        // A partial outcome is expected to rate 0.6, and an episode with no outcome recorded gets
        // the middle value 0.5.
        Assert.Equal(0.6f, Scoring.EpisodeQuality(OutcomeResult.Partial));
        Assert.Equal(0.5f, Scoring.EpisodeQuality(null));
    }

    [Fact]
    public void Default_query_status_names_a_declared_member()
    {
        // The configured defaults are strings, so they are parsed case-insensitively to prove each
        // one names a real InsightStatus member.
        var parsed = new QueryConfig().DefaultStatus.Select(s => Enum.Parse<InsightStatus>(s, true));
        Assert.Equal([InsightStatus.Validated], parsed);
    }
}
