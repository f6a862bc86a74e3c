/*
 * Optional episode-list criteria, each defaulting to null, plus paging that defaults to Page 1
 * with PageSize 20.
 */
using Ogham.Domain.Enums;

namespace Ogham.Application.Queries;

public record EpisodeListFilter(
    List<string>? Tags = null,
    EscalationType? EscalationType = null,
    EpisodeQuality? Quality = null,
    DistillationStatus? DistillationStatus = null,
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    string? Search = null,
    int Page = 1,
    int PageSize = 20);
