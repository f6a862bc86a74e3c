namespace Ogham.Api.Dtos.Admin;

/// <summary>Tag usage row in the top-tags table.</summary>
public sealed class TagUsageDto
{
    public string Tag { get; set; } = string.Empty;
    public int EpisodeCount { get; set; }
}

/// <summary>Insight usage row in the most-used-insights table.</summary>
public sealed class InsightUsageDto
{
    public Guid InsightId { get; set; }
    public string SituationPattern { get; set; } = string.Empty;
    public int AccessCount { get; set; }
}

/// <summary>PAT contributing to a validated insight.</summary>
public sealed class TopContributorDto
{
    public string PatName { get; set; } = string.Empty;
    public string? ClientSystemName { get; set; }
    public float ContributorScore { get; set; }
}

/// <summary>Response for the stats endpoint.</summary>
public sealed class StatsResponse
{
    // ── Counts ──────────────────────────────────────────────────────────────
    public int TotalEpisodes { get; set; }
    public int TotalInsights { get; set; }
    public int ProposedInsights { get; set; }
    public int ValidatedInsights { get; set; }
    public int FadingInsights { get; set; }
    public int InvalidatedInsights { get; set; }
    public int TotalQueries { get; set; }
    /// <summary>
    /// A rolling window counted back from the moment the stats are built, not a calendar day.
    /// </summary>
    public int QueriesLast24h { get; set; }

    // ── Averages (null when there is no data) ────────────────────────────────
    public float? AvgReturnedInsights { get; set; }
    public float? AvgFinalScore { get; set; }

    /// <summary>
    /// Null, like the averages, when there is nothing to compute a rate from.
    /// </summary>
    public float? FeedbackRate { get; set; }

    // ── Tables ───────────────────────────────────────────────────────────────
    public List<TagUsageDto> TopTags { get; set; } = new();
    public List<InsightUsageDto> MostUsedInsights { get; set; } = new();
    public List<TopContributorDto> TopContributors { get; set; } = new();
}
