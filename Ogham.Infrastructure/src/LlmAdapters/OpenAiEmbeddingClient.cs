/*
 * Turns text into an embedding vector through the OpenAI SDK, optionally against a custom
 * endpoint, retrying calls that fail with transient HTTP statuses.
 */
using Ogham.Application.Interfaces;
using OpenAI;
using OpenAI.Embeddings;

namespace Ogham.Infrastructure.LlmAdapters;

/// <summary>
/// Embeddings via die offizielle .NET-SDK.
/// <paramref name="baseUrl"/> hält einen Proxy-/Shim-Endpunkt
/// transparent nutzbar.
/// </summary>
public sealed class OpenAiEmbeddingClient : IEmbeddingClient
{
    /// <summary>
    /// Counts every call including the first, so at most three waits happen before the fourth
    /// failure propagates.
    /// </summary>
    private const int MaxAttempts = 4;

    private readonly EmbeddingClient _client;

    public OpenAiEmbeddingClient(string apiKey, string model, string? baseUrl = null)
    {
        // A blank or whitespace baseUrl uses the SDK's default endpoint; a non-blank value must
        // parse as an absolute URI or construction throws.
        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            var options = new OpenAIClientOptions { Endpoint = new Uri(baseUrl) };
            _client = new EmbeddingClient(model, new System.ClientModel.ApiKeyCredential(apiKey), options);
            return;
        }

        _client = new EmbeddingClient(model, new System.ClientModel.ApiKeyCredential(apiKey));
    }

    public async Task<float[]> EmbedAsync(string text, CancellationToken ct = default)
    {
        // Bounded backoff on transient HTTP statuses (408/429/5xx); other failures
        // propagate unchanged.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var result = await _client.GenerateEmbeddingAsync(text, cancellationToken: ct);
                var values = result.Value.ToFloats();
                return values.ToArray();
            }
            catch (System.ClientModel.ClientResultException ex)
                when (IsTransient(ex.Status) && attempt < MaxAttempts)
            {
                // Waits 1, 2 and then 4 seconds after attempts 1 to 3; the token also cancels the
                // wait itself.
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt - 1)), ct);
            }
        }
    }

    private static bool IsTransient(int status) =>
        status is 408 or 429 or 500 or 502 or 503 or 504;
}
