/*
 * Immutable positional record pairing an item's id, type and label with an edge kind and weight.
 */
namespace Ogham.Application.Results;

public record RelatedItem(string Id, string Type, string Label, string EdgeKind, double Weight);
