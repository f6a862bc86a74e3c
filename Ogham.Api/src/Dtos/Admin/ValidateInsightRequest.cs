namespace Ogham.Api.Dtos.Admin;

public sealed class ValidateInsightRequest
{
    /// <summary>Optional corrected recommendation text that overrides the original.</summary>
    public string? CorrectedRecommendation { get; set; }
}
