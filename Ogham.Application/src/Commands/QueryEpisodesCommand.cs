/*
 * Immutable record for an episode query: situation, client identity, tag filter, limit and minimum
 * relevance, plus three optional trailing parameters.
 */
namespace Ogham.Application.Commands;

public record QueryEpisodesCommand(
    string Situation,
    string ClientSystemName,
    string ClientInstanceId,
    List<string> FilterTags,
    int? Limit,
    float? MinRelevance,
    Guid? PatId = null,
    bool FairUseApplies = true,
    float? SemanticSimilarityThreshold = null);
