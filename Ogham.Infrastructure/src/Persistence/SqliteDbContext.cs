/*
 * Maps embeddings to JSON text columns and runs the semantic part of the search in memory. For
 * each search it loads the id and embedding of every candidate, keeps those whose cosine
 * similarity reaches the threshold, and computes lexical scores only when the lexical weight is
 * positive. Both score maps are then passed to the base class's ranking and loading step.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Ogham.Domain.Entities;

namespace Ogham.Infrastructure.Persistence;

/// <summary>
/// SQLite context: embeddings are stored as JSON text and the semantic part of the hybrid search
/// is computed in application code by cosine similarity.
/// </summary>
public class SqliteDbContext : OghamDbContext
{
    public SqliteDbContext(DbContextOptions<SqliteDbContext> options)
        : base(options) { }

    protected override void ConfigureProviderSpecific(ModelBuilder modelBuilder)
    {
        // The conversion writes a float array as JSON text and reads it back, and a null vector
        // stays null in both directions.
        modelBuilder.Entity<Episode>(e => e.Property(x => x.Embedding)
            .HasConversion(v => ToText(v), v => FromText(v), EmbeddingComparer)
            .HasColumnType("TEXT"));

        modelBuilder.Entity<Insight>(e => e.Property(x => x.Embedding)
            .HasConversion(v => ToText(v), v => FromText(v), EmbeddingComparer)
            .HasColumnType("TEXT"));
    }

    public override async Task<List<(Insight Item, float SemanticScore, float LexicalScore)>> FindSimilarInsightsAsync(
        float[] embedding, string text, IQueryable<Insight> candidates,
        float threshold, float semanticWeight, float lexicalWeight, bool useLexicalIdf,
        int limit, CancellationToken ct = default)
    {
        var semantic = new Dictionary<Guid, float>();
        // An empty query embedding skips the semantic pass, leaving the map empty so only lexical
        // scores count.
        if (embedding.Length > 0)
        {
            // Loads the id and embedding of every candidate with a vector into memory, so the cost
            // grows with the candidate count.
            var rows = await candidates.Where(i => i.Embedding != null)
                .Select(i => new { i.Id, i.Embedding }).ToListAsync(ct);
            foreach (var r in rows)
                Keep(semantic, r.Id, embedding, r.Embedding!, threshold);
        }

        // A lexical weight of zero or below skips the lexical query entirely.
        var lexical = lexicalWeight > 0
            ? await ComputeLexicalScoresAsync(candidates, text, useLexicalIdf, ct)
            : new Dictionary<Guid, float>();

        return await RankAndLoadAsync(semantic, lexical, semanticWeight, lexicalWeight, limit, ct);
    }

    public override async Task<List<(Episode Item, float SemanticScore, float LexicalScore)>> FindSimilarEpisodesAsync(
        float[] embedding, string text, IQueryable<Episode> candidates,
        float threshold, float semanticWeight, float lexicalWeight, bool useLexicalIdf,
        int limit, CancellationToken ct = default)
    {
        var semantic = new Dictionary<Guid, float>();
        if (embedding.Length > 0)
        {
            var rows = await candidates.Where(e => e.Embedding != null)
                .Select(e => new { e.Id, e.Embedding }).ToListAsync(ct);
            foreach (var r in rows)
                Keep(semantic, r.Id, embedding, r.Embedding!, threshold);
        }

        var lexical = lexicalWeight > 0
            ? await ComputeLexicalScoresForEpisodesAsync(candidates, text, useLexicalIdf, ct)
            : new Dictionary<Guid, float>();

        return await RankAndLoadEpisodesAsync(semantic, lexical, semanticWeight, lexicalWeight, limit, ct);
    }

    private static void Keep(Dictionary<Guid, float> semantic, Guid id, float[] query, float[] stored, float threshold)
    {
        // A stored vector of a different length cannot be compared and is left out.
        if (stored.Length != query.Length)
            return;
        // The sums are kept in double to limit rounding over long vectors.
        double dot = 0, nq = 0, ns = 0;
        for (var i = 0; i < query.Length; i++)
        {
            dot += query[i] * stored[i];
            nq += query[i] * query[i];
            ns += stored[i] * stored[i];
        }
        // A zero vector has no direction; skipping it avoids dividing by zero.
        if (nq == 0 || ns == 0)
            return;
        // For example, query [1,0] and stored [1,1] give dot 1, nq 1, ns 2, so the similarity is
        // 1/√2, about 0.707.
        var similarity = (float)(dot / Math.Sqrt(nq * ns));
        // The threshold is inclusive; with the example above, a threshold of 0.7 keeps the row and
        // 0.71 drops it.
        if (similarity >= threshold)
            semantic[id] = similarity;
    }

    private static string? ToText(float[]? v) => v == null ? null : JsonSerializer.Serialize(v);

    private static float[]? FromText(string? v) => v == null ? null : JsonSerializer.Deserialize<float[]>(v);
}
