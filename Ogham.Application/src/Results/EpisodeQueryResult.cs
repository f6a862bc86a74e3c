namespace Ogham.Application.Results;

/// <summary>
/// Response from a recall query: ranked matches, an optional query-log identifier and optional fair-use information.
/// <see cref="QueryLogId"/> is null when no query log entry was recorded for this query.
/// </summary>
public record EpisodeQueryResult(
    List<EpisodeMatch> Episodes,
    Guid? QueryLogId = null,
    FairUseInfo? FairUse = null);
