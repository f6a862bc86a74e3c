namespace Ogham.Api.Dtos.Admin;

/// <summary>
/// Request body for invalidation with optional comment.
/// </summary>
public sealed class InvalidateInsightRequest
{
    /// <summary>Optional free-text rationale.</summary>
    public string? Comment { get; set; }
}
