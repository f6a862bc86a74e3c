using Ogham.Application.Interfaces;
using OpenAI;
using OpenAI.Chat;

namespace Ogham.Infrastructure.LlmAdapters;

/// <summary>
/// LLM-Translation-Fallback via die offizielle .NET-SDK.
/// </summary>
public sealed class OpenAiLlmClient : ILlmClient
{
    private readonly ChatClient _client;

    public OpenAiLlmClient(string apiKey, string model, string? baseUrl = null)
    {
        // A blank baseUrl is ignored, as in the embedding client, and the default endpoint is used.
        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            var options = new OpenAIClientOptions { Endpoint = new Uri(baseUrl) };
            _client = new ChatClient(model, new System.ClientModel.ApiKeyCredential(apiKey), options);
            return;
        }

        _client = new ChatClient(model, new System.ClientModel.ApiKeyCredential(apiKey));
    }

    public async Task<string> CompleteAsync(string prompt, CancellationToken ct = default)
    {
        var result = await _client.CompleteChatAsync([new UserChatMessage(prompt)], cancellationToken: ct);
        // Only the first content part is returned; any further parts are ignored.
        return result.Value.Content[0].Text;
    }
}
