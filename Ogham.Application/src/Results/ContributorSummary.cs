namespace Ogham.Application.Results;

/// <summary>Per-contributor activity aggregate, including feedback rate, contributor score and fair-use status.</summary>
public record ContributorSummary(
    Guid PatId,
    string PatName,
    string LastClientSystemName,
    int EpisodeCount,
    int CompleteEpisodeCount,
    int OutcomeCount,
    int FeedbackCount,
    int QueryCount,
    int QueriesWithoutFeedback,
    float FeedbackRate,
    float ContributorScore,
    bool FairUseApplies,
    ContributorStatus CurrentStatus,
    DateTime? LastUsedAt);
