using Ogham.Application.Interfaces;

namespace Ogham.Infrastructure.LlmAdapters;

/// <summary>
/// Liefert stets eine leere Antwort, ohne einen LLM-Roundtrip auszulösen;
/// die Translation fällt damit auf die Originaleingabe zurück.
/// </summary>
public sealed class NoOpLlmClient : ILlmClient
{
    /// <summary>
    /// The empty reply makes NormalizeToEnglishAsync return its input.
    /// </summary>
    public Task<string> CompleteAsync(string prompt, CancellationToken ct = default) =>
        Task.FromResult(string.Empty);
}
