using Ogham.Application.Interfaces;

namespace Ogham.Infrastructure.LlmAdapters;

/// <summary>
/// Kein Key → nullifizierter Client → Pfad ohne Embeddings.
/// </summary>
public sealed class NoOpEmbeddingClient : IEmbeddingClient
{
    /// <summary>
    /// An empty vector marks the path without embeddings.
    /// </summary>
    public Task<float[]> EmbedAsync(string text, CancellationToken ct = default) =>
        Task.FromResult(Array.Empty<float>());
}
