namespace Ogham.Api.Dtos.Admin;

/// <summary>Paginated result for the list endpoint.</summary>
public sealed class QueryLogListResponse
{
    public List<QueryLogListItemDto> Items { get; set; } = new();
    /// <summary>
    /// Total counts every matching row across all pages, not only the rows in Items.
    /// </summary>
    public int Total { get; set; }
    /// <summary>
    /// Page and PageSize echo what was served, so a client can work out the page count as Total
    /// divided by PageSize, rounded up.
    /// </summary>
    public int Page { get; set; }
    public int PageSize { get; set; }
}
