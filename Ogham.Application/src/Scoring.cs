/*
 * Static helpers that combine retrieval signals into scores clamped to 0..1, plus fixed quality
 * values for episode outcomes.
 */
using System;
using Ogham.Domain.Enums;

namespace Ogham.Application;

public static class Scoring
{
    public static float RelevanceScore(float semanticSimilarity, float lexicalScore, float semWeight, float lexWeight) =>
        Clamp01(semWeight * semanticSimilarity + lexWeight * lexicalScore);

    public static float InsightQuality(float confidence, float insightRelevanceScore) =>
        Clamp01(confidence * insightRelevanceScore);

    /// <summary>
    /// A null or unlisted outcome gets a neutral 0.5.
    /// </summary>
    public static float EpisodeQuality(OutcomeResult? outcome) => outcome switch
    {
        OutcomeResult.Success => 1.0f,
        OutcomeResult.Partial => 0.6f,
        OutcomeResult.Failure => 0.2f,
        _ => 0.5f,
    };

    /// <summary>
    /// A non-positive max yields 0 rather than dividing by it.
    /// </summary>
    public static float Normalize(float value, float max) => max > 0 ? Clamp01(value / max) : 0f;

    private static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
}
