/*
 * Immutable positional records model a graph result as read-only node and edge lists. Nodes carry
 * optional score, category, status, count, tags and quality. A separate options record has default
 * values for request settings such as node caps.
 */
namespace Ogham.Application.Results;

public record GraphDto(IReadOnlyList<GraphNode> Nodes, IReadOnlyList<GraphEdge> Edges);

public record GraphNode(string Id, string Type, string Label, double? Score = null,
    string? Category = null, string? Status = null, int? Count = null,
    IReadOnlyList<string>? Tags = null, double? Quality = null);

public record GraphEdge(string Source, string Target, string Kind, double Weight,
    double? Semantic = null, double? Lexical = null);

public record GraphOptions(bool IncludeEpisodes = true, bool IncludeTags = false,
    bool SimilarityOverlay = false, bool CanReadEpisodes = false,
    int MaxNodes = 150, int Limit = 25);
