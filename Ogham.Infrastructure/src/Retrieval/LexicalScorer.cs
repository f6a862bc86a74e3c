namespace Ogham.Infrastructure.Retrieval;

/// <summary>
/// The metadata side of hybrid retrieval. Lexical evidence over situation_pattern,
/// recommendation and tags, not the full body. Tags match with full weight; pattern and
/// recommendation wording at half weight. Normalized to [0,1] by the query's own mass.
/// </summary>
public static class LexicalScorer
{
    private const float TagWeight = 1f;
    private const float TextWeight = 0.5f;

    public static float Score(
        IReadOnlyCollection<string> queryTokens,
        string situationPattern,
        string recommendation,
        IEnumerable<string> tags,
        Func<string, float>? idf = null)
    {
        if (queryTokens is null || queryTokens.Count == 0)
        {
            return 0f;
        }

        // Without an idf function every query token weighs 1, so the score is plain overlap.
        idf ??= _ => 1f;

        var textTokens = TextTokenizer.Tokenize(situationPattern + " " + recommendation);
        var tagTokens = new HashSet<string>(StringComparer.Ordinal);
        if (tags is not null)
        {
            foreach (var tag in tags)
            {
                foreach (var token in TextTokenizer.Tokenize(tag))
                {
                    tagTokens.Add(token);
                }
            }
        }

        float score = 0f, maximum = 0f;
        // Duplicate query tokens count again in both score and maximum.
        foreach (var token in queryTokens)
        {
            var weight = idf(token);
            maximum += weight;
            // Tags take precedence: a token found in both tags and text counts once at full
            // weight, never at 1.5.
            if (tagTokens.Contains(token))
            {
                score += TagWeight * weight;
            }
            else if (textTokens.Contains(token))
            {
                score += TextWeight * weight;
            }
        }

        // Example: two tokens of weight 1, one tag hit and one text hit, give (1 + 0.5) / 2 =
        // 0.75. A zero total idf mass returns 0 rather than dividing by zero.
        return maximum <= 0f ? 0f : Math.Clamp(score / maximum, 0f, 1f);
    }
}
