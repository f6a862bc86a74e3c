/*
 * Sends one prompt as a single user message to the Anthropic messages API and returns the text of
 * the reply.
 */
using Anthropic;
using Anthropic.Models.Messages;
using Ogham.Application.Interfaces;

namespace Ogham.Infrastructure.LlmAdapters;

/// <summary>
/// LLM client for the Anthropic messages API; the SDK reads ANTHROPIC_BASE_URL for another endpoint.
/// </summary>
public sealed class AnthropicLlmClient : ILlmClient
{
    private readonly AnthropicClient _client;
    private readonly string _model;

    public AnthropicLlmClient(string apiKey, string model)
    {
        _client = new AnthropicClient { ApiKey = apiKey };
        _model = model;
    }

    public async Task<string> CompleteAsync(string prompt, CancellationToken ct = default)
    {
        // Each call is a fresh one-message conversation, capped at 4096 output tokens.
        var message = await _client.Messages.Create(new MessageCreateParams
        {
            MaxTokens = 4096,
            Messages = [new UserMessageParam(prompt)],
            Model = _model,
        }, ct);
        // Joins only the text blocks; other block kinds add nothing, so text "a", a tool block and
        // text "b" give "ab".
        return string.Concat(message.Content.Select(b => b.TryPickText(out var t) ? t.Text : string.Empty));
    }
}
