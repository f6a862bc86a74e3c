using System.ComponentModel.DataAnnotations;
using Ogham.Domain.Enums;

namespace Ogham.Api.Dtos.Agent;

/// <summary>
/// Request body for updating an episode's outcome after it is known.
/// </summary>
public sealed class UpdateOutcomeRequest
{
    /// <summary>Outcome result.</summary>
    public OutcomeResult OutcomeResult { get; set; }

    /// <summary>Description of the actual result.</summary>
    public string? OutcomeDescription { get; set; }

    /// <summary>Arbitrary key-value metrics (e.g., latency_ms, accuracy).</summary>
    public Dictionary<string, string>? OutcomeMetrics { get; set; }

    /// <summary>
    /// When the outcome was actually observed by the external system.
    /// </summary>
    public DateTime? OutcomeObservedAt { get; set; }
}
