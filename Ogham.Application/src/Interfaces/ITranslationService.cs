namespace Ogham.Application.Interfaces;

/// <summary>
/// Translation step run before embedding.
/// </summary>
public interface ITranslationService
{
    /// <summary>
    /// Normalizes text to English for embedding and indexing purposes.
    /// </summary>
    Task<string> NormalizeToEnglishAsync(string text, CancellationToken ct = default);
}
