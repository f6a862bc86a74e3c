/*
 * Shapes the admin contributor listing: a response wrapping a list of ContributorDto rows, each
 * holding a contributor's identity, current status, last client system, counts of episodes,
 * outcomes, feedback and queries, a feedback rate, a score and the fair-use flag.
 */
namespace Ogham.Api.Dtos.Admin;

public sealed class ContributorListResponse
{
    /// <summary>
    /// Starts as an empty list, so a response with no contributors serializes as an empty array
    /// rather than null.
    /// </summary>
    public List<ContributorDto> Items { get; set; } = new();
}

public sealed class ContributorDto
{
    public Guid PatId { get; set; }
    public string PatName { get; set; } = string.Empty;
    public string CurrentStatus { get; set; } = string.Empty;
    public string? LastClientSystemName { get; set; }
    public int EpisodeCount { get; set; }
    public int CompleteEpisodeCount { get; set; }
    public int OutcomeCount { get; set; }
    public int FeedbackCount { get; set; }
    public int QueryCount { get; set; }
    public int QueriesWithoutFeedback { get; set; }
    public float FeedbackRate { get; set; }
    public float ContributorScore { get; set; }
    public bool FairUseApplies { get; set; }
    public DateTime? LastUsedAt { get; set; }
}
