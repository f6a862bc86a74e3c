/*
 * Turns a text string into a float array embedding, asynchronously.
 */
namespace Ogham.Application.Interfaces;

public interface IEmbeddingClient
{
    Task<float[]> EmbedAsync(string text, CancellationToken ct = default);
}
