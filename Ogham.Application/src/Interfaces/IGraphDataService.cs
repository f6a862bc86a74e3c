/*
 * Builds GraphDto graphs around a text query, globally, or expanded from one node, each shaped by
 * GraphOptions. Nodes are named by a string id and a type string.
 */
using Ogham.Application.Results;

namespace Ogham.Application.Interfaces;

public interface IGraphDataService
{
    Task<GraphDto> BuildFocusGraphAsync(string query, GraphOptions opts, CancellationToken ct = default);
    Task<GraphDto> BuildGlobalGraphAsync(GraphOptions opts, CancellationToken ct = default);
    Task<GraphDto> ExpandNodeAsync(string nodeId, string nodeType, GraphOptions opts, CancellationToken ct = default);
    Task<List<RelatedItem>> GetRelatedAsync(string id, string type, CancellationToken ct = default);
}
