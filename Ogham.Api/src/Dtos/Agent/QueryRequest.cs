using System.ComponentModel.DataAnnotations;
using Ogham.Domain.Enums;

namespace Ogham.Api.Dtos.Agent;

/// <summary>
/// Request body for querying insights with a situation description.
/// </summary>
public sealed class QueryRequest
{
    public string Situation { get; set; } = string.Empty;
    /// <summary>
    /// Null means no filtering. Within the filters, a null member leaves that dimension unfiltered.
    /// </summary>
    public QueryFilters? Filters { get; set; }

    /// <summary>
    /// Maximum number of candidates to return. If null, the server applies its
    /// configured default.
    /// </summary>
    public int? Limit { get; set; }

    /// <summary>
    /// Minimum effective score threshold (0.0–1.0). If null, no threshold is applied.
    /// </summary>
    public float? MinEffectiveScore { get; set; }
}

/// <summary>
/// Optional filters for query retrieval.
/// </summary>
public sealed class QueryFilters
{
    public List<string>? Tags { get; set; }
    /// <summary>
    /// A null category matches insights of every category.
    /// </summary>
    public InsightCategory? Category { get; set; }

    /// <summary>Filter by insight status.</summary>
    public List<InsightStatus>? Status { get; set; }

    /// <summary>Filter by escalation type.</summary>
    public EscalationType? EscalationType { get; set; }
}
