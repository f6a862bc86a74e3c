/*
 * Record of optional status, tag and category filters plus paging, defaulting to page 1 of 20.
 */
using Ogham.Domain.Enums;

namespace Ogham.Application.Queries;

public record InsightListFilter(
    List<InsightStatus>? Status = null,
    List<string>? Tags = null,
    InsightCategory? Category = null,
    int Page = 1,
    int PageSize = 20);
