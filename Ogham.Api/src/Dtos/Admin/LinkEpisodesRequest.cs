using System.ComponentModel.DataAnnotations;

namespace Ogham.Api.Dtos.Admin;

/// <summary>
/// Request body for linking episodes to an insight.
/// </summary>
public sealed class LinkEpisodesRequest
{
    /// <summary>
    /// Episodes to attach to the insight. An empty list links nothing.
    /// </summary>
    public List<Guid> EpisodeIds { get; set; } = new();
}
