/*
 * Carries what an admin supplies to create an insight by hand: category, situation pattern,
 * recommendation, confidence and tags.
 */
using System.ComponentModel.DataAnnotations;
using Ogham.Domain.Enums;

namespace Ogham.Api.Dtos.Admin;

/// <summary>
/// Request body for manual insight creation.
/// </summary>
public sealed class CreateInsightRequest
{
    public InsightCategory Category { get; set; }
    public string SituationPattern { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 0.8 when the body omits it, the same fallback the import tool uses.
    /// </summary>
    public float Confidence { get; set; } = 0.8f;
    public List<string> Tags { get; set; } = new();
}
