using Ogham.Domain.Enums;

namespace Ogham.Application.Results;

/// <summary>
/// Episode match result from hybrid retrieval.
/// </summary>
public record EpisodeMatch(
    Guid EpisodeId,
    string Situation,
    string DecisionChosenOption,
    float Weight,
    float Similarity,
    float LexicalScore,
    List<string> Tags,
    float RelevanceScore = 0f,
    float QualityScore = 0.5f,
    OutcomeResult? OutcomeResult = null);
