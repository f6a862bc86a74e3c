using Ogham.Application.Interfaces;

namespace Ogham.Infrastructure.LlmAdapters;

/// <summary>
/// LLM-Fallback-Übersetzer analog <c>k.translate(..., language="en")</c>.
/// Verhalten bewusst übernommen: jede Exception liefert
/// den Originaltext; das Ergebnis wird pro Eingabe zwischengespeichert.
/// </summary>
public sealed class LlmTranslationService : ITranslationService
{
    // Deterministisch erkennbares Englisch soll keinen LLM-Roundtrip kosten.
    // LooksEnglish überspringt den LLM nur bei eindeutig englischem Text;
    // was es nicht sicher erkennt, läuft unverändert durch den LLM-Pfad.
    private static readonly HashSet<string> GermanMarkers = new(StringComparer.Ordinal)
    {
        "und", "oder", "der", "die", "das", "den", "dem", "des",
        "ein", "eine", "einen", "einem", "einer", "wie", "soll", "sollen",
        "sollte", "werden", "wird", "wurde", "ist", "sind", "war", "waren",
        "nicht", "auch", "noch", "nur", "mit", "von", "fuer", "auf", "aus",
        "bei", "zum", "zur", "ich", "wir", "sie", "ihr", "man", "benannt",
        "benennen", "benennung", "soll", "muss", "muessen", "kann", "koennen",
        "welche", "welcher", "warum", "wann", "wo", "wer", "was", "haben",
        "machen"
    };

    private readonly ILlmClient _llm;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _cache =
        new(StringComparer.Ordinal);

    public LlmTranslationService(ILlmClient llm) => _llm = llm;

    /// <summary>
    /// Only a definite negative skips the model: any umlaut, ß or German marker word sends the text
    /// on to the LLM path.
    /// </summary>
    private static bool LooksEnglish(string text)
    {
        // The character scan runs before tokenizing because one umlaut is enough to decide.
        foreach (var c in text)
        {
            if (c is 'ä' or 'ö' or 'ü' or 'ß' or 'Ä' or 'Ö' or 'Ü')
            {
                return false;
            }
        }

        // Tokens are lower-cased, so "Und" matches the marker "und". Markers are spelled with
        // ue/oe because real umlauts already returned above.
        foreach (var token in Tokenize(text))
        {
            if (GermanMarkers.Contains(token))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Lower-cased alphanumeric runs, punctuation-aware.</summary>
    private static IEnumerable<string> Tokenize(string text)
    {
        // Any non-letter, non-digit ends a token, e.g. "Wie geht's?" yields "wie", "geht", "s".
        var current = new System.Text.StringBuilder();
        foreach (var c in text)
        {
            if (char.IsLetterOrDigit(c))
            {
                current.Append(char.ToLowerInvariant(c));
                continue;
            }

            if (current.Length > 0)
            {
                yield return current.ToString();
                current.Clear();
            }
        }

        // Emits the last token when the text ends on a letter or digit.
        if (current.Length > 0)
        {
            yield return current.ToString();
        }
    }

    public async Task<string> NormalizeToEnglishAsync(string text, CancellationToken ct = default)
    {
        // Null, blank and English-looking text return unchanged and are never cached.
        if (string.IsNullOrWhiteSpace(text) || LooksEnglish(text))
        {
            return text;
        }

        // The cache key is the exact input (ordinal), so inputs differing only in case or spacing
        // are cached separately.
        if (_cache.TryGetValue(text, out var cached))
        {
            return cached;
        }

        var prompt =
            "Translate the following text to English. If it is already English, return it unchanged. " +
            "Preserve technical identifiers, code tokens and proper names verbatim. " +
            "Respond with ONLY the translation — no quotes, no commentary.\n\n" +
            "Text:\n" + text;
        string normalized;
        try
        {
            var output = await _llm.CompleteAsync(prompt, ct);
            // An empty model reply counts as failure and yields the original text, which is what
            // NoOpLlmClient produces.
            normalized = string.IsNullOrWhiteSpace(output) ? text : output.Trim();
        }
        catch when (!ct.IsCancellationRequested)
        {
            // A failed call falls back to the original text for this call only, so the input is
            // sent again next time; cancellation is passed on to the caller.
            return text;
        }

        // An empty reply's fallback is cached too, so that input is not sent again for this
        // instance. Concurrent misses may each call the model; the last write wins.
        _cache[text] = normalized;
        return normalized;
    }
}
