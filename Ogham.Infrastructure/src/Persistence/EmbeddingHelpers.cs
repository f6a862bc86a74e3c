namespace Ogham.Infrastructure.Persistence;

/// <summary>
/// Helpers for stored embedding vectors.
/// </summary>
public static class EmbeddingHelpers
{
    /// <summary>
    /// Hash of the first <paramref name="length"/> elements, equal for equal vectors.
    /// </summary>
    public static int ComputeEmbeddingHash(float[] vector, int length)
    {
        var hash = new HashCode();
        for (var i = 0; i < length; i++)
            hash.Add(vector[i]);
        return hash.ToHashCode();
    }
}
