namespace Ogham.Api.Dtos.Agent;

/// <summary>
/// Items related to one insight, episode or tag.
/// </summary>
public sealed class RelatedResponse
{
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public List<RelatedItemDto> Related { get; set; } = new();
}

/// <summary>
/// One related item and the kind and weight of its link.
/// </summary>
public sealed class RelatedItemDto
{
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string EdgeKind { get; set; } = string.Empty;
    public double Weight { get; set; }
}
