/*
 * Tokenize walks the text one character at a time, collecting lower-cased letters and digits in a
 * buffer; any other character calls Flush, which keeps the buffered term only if it is at least
 * two characters long and not a stopword. The output is a set, so repeated terms collapse and
 * order is lost. For example, "The API's v2 key" yields {api, v2, key}: "the" is a stopword and
 * "s" is too short.
 */
namespace Ogham.Infrastructure.Retrieval;

/// <summary>
/// Splits text into lexical terms for hybrid retrieval's lexical leg. Deliberately
/// simple: lower-cased, split on non-letter/digit characters, terms shorter than two
/// characters and stopwords dropped.
/// </summary>
public static class TextTokenizer
{
    /// <summary>
    /// Holds English and German terms; ordinal matching works because tokens are lower-cased before
    /// lookup.
    /// </summary>
    private static readonly HashSet<string> Stopwords = new(StringComparer.Ordinal)
    {
        "the", "and", "for", "are", "was", "were", "with", "that", "this", "from",
        "should", "would", "could", "how", "what", "when", "which", "who", "why",
        "into", "your", "you", "our", "their", "its", "his", "her", "have", "has",
        "not", "but", "all", "any", "can", "may", "shall", "will", "use", "used",
        "der", "die", "das", "und", "oder", "wie", "sollen", "soll", "werden", "wird",
        "ein", "eine", "einen", "einem", "einer", "den", "dem", "des", "mit", "von",
        "fuer", "für", "auf", "ist", "sind", "war", "waren", "nicht", "auch", "noch",
        "nur", "man", "sie", "wir", "ich", "uns", "ihr", "zum", "zur",
    };

    public static HashSet<string> Tokenize(string? text)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        // Null, empty or whitespace-only input gives an empty set.
        if (string.IsNullOrWhiteSpace(text))
        {
            return result;
        }

        var current = new System.Text.StringBuilder();
        foreach (var ch in text)
        {
            if (char.IsLetterOrDigit(ch))
            {
                current.Append(char.ToLowerInvariant(ch));
                continue;
            }

            Flush(current, result);
        }

        // Emits a term that runs to the end of the text.
        Flush(current, result);
        return result;
    }

    private static void Flush(System.Text.StringBuilder current, HashSet<string> result)
    {
        // Consecutive separators reach here with an empty buffer and add nothing.
        if (current.Length == 0)
        {
            return;
        }

        var token = current.ToString();
        current.Clear();
        if (token.Length >= 2 && !Stopwords.Contains(token))
        {
            result.Add(token);
        }
    }
}
