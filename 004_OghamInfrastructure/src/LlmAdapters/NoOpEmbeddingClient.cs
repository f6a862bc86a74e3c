using Ogham.Application.Interfaces;

namespace Ogham.Infrastructure.LlmAdapters;

/// <summary>
/// Genau der Python-Ausfall: kein Key → nullifizierter Client → Pfad ohne
/// Embeddings (utils.py:243-249).
/// </summary>
public sealed class NoOpEmbeddingClient : IEmbeddingClient
{
    /// <summary>
    /// An empty vector marks the path without embeddings.
    /// </summary>
    public Task<float[]> EmbedAsync(string text, CancellationToken ct = default) =>
        Task.FromResult(Array.Empty<float>());
}
