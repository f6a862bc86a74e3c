/*
 * PostgreSQL-specific EF Core context that stores embeddings as pgvector columns, stores some
 * query-log fields as jsonb, marks DateTime values as UTC on write, and implements hybrid
 * similarity search. For insights and for episodes, the search first reads the candidate ids that
 * have embeddings, then runs a raw cosine-distance query limited to those ids and collects
 * semantic scores by id. It can also compute lexical scores. Both score maps go to the inherited
 * ranking helpers, which load the matching entities.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Ogham.Domain.Entities;
using Pgvector.EntityFrameworkCore;

namespace Ogham.Infrastructure.Persistence;

public class PostgreSqlDbContext : OghamDbContext
{
    public PostgreSqlDbContext(DbContextOptions<PostgreSqlDbContext> options)
        : base(options) { }

    /// <summary>
    /// timestamptz columns take only UTC values; a date bound from a query string without an
    /// offset arrives as Unspecified and is taken as UTC, as SQLite's text comparison takes it.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        => configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();

    /// <summary>
    /// Registers the vector extension so that vector columns can exist, then maps each embedding
    /// between float[] and Pgvector.Vector, using EmbeddingComparer as the value comparer.
    /// </summary>
    protected override void ConfigureProviderSpecific(ModelBuilder modelBuilder)
    {
        // Enable Postgres vector extension
        modelBuilder.HasPostgresExtension("vector");

        modelBuilder.Entity<Episode>(e =>
        {
            // The column type fixes the dimension at 1536, so pgvector rejects embeddings of any
            // other length.
            e.Property(x => x.Embedding)
                .HasConversion(v => ToVector(v), v => FromVector(v), EmbeddingComparer)
                .HasColumnType("vector(1536)");
        });

        modelBuilder.Entity<Insight>(e =>
        {
            e.Property(x => x.Embedding)
                .HasConversion(v => ToVector(v), v => FromVector(v), EmbeddingComparer)
                .HasColumnType("vector(1536)");
        });

        modelBuilder.Entity<QueryLog>(e =>
        {
            // These three query-log properties are stored as jsonb columns in Postgres.
            e.Property(x => x.FilterTags).HasColumnType("jsonb");
            e.Property(x => x.FilterStatus).HasColumnType("jsonb");
            e.Property(x => x.ReturnedInsights).HasColumnType("jsonb");
        });
    }

    /// <summary>
    /// An empty embedding skips the semantic pass, and a lexicalWeight of zero or less skips the
    /// lexical pass; either way, the empty map still goes to the ranking step.
    /// </summary>
    public override async Task<List<(Insight Item, float SemanticScore, float LexicalScore)>> FindSimilarInsightsAsync(
        float[] embedding, string text, IQueryable<Insight> candidates,
        float threshold, float semanticWeight, float lexicalWeight, bool useLexicalIdf,
        int limit, CancellationToken ct = default)
    {
        var semantic = new Dictionary<Guid, float>();

        if (embedding.Length > 0)
        {
            // Reads the candidate ids so the raw query can filter on them as an array parameter;
            // with no ids, no SQL is sent.
            var ids = await candidates.Where(i => i.Embedding != null).Select(i => i.Id).ToListAsync(ct);

            if (ids.Count > 0)
            {
                var vector = new Pgvector.Vector(embedding);
                // The threshold is widened to double to match the double expression 1.0 minus
                // distance; SqlQuery sends each interpolated value as a parameter.
                double th = threshold;
                // The <=> operator returns cosine distance, so similarity is 1 minus distance: a
                // distance of 0.2 gives 0.8, which is kept at a threshold of 0.75. Sorting by
                // ascending distance puts the closest rows first, and LIMIT caps the semantic hits
                // before merging.
                var results = await Database
                    .SqlQuery<VectorMatch>(
                        $"""
                        SELECT "Id", CAST(1.0 - ("Embedding" <=> {vector}) AS real) AS "Similarity"
                        FROM "Insights"
                        WHERE "Id" = ANY({ids.ToArray()})
                          AND "Embedding" IS NOT NULL
                          AND (1.0 - ("Embedding" <=> {vector})) >= {th}
                        ORDER BY "Embedding" <=> {vector}
                        LIMIT {limit}
                        """)
                    .ToListAsync(ct);
                foreach (var r in results)
                    semantic[r.Id] = r.Similarity;
            }
        }

        var lexical = lexicalWeight > 0
            ? await ComputeLexicalScoresAsync(candidates, text, useLexicalIdf, ct)
            : new Dictionary<Guid, float>();

        return await RankAndLoadAsync(semantic, lexical, semanticWeight, lexicalWeight, limit, ct);
    }

    /// <summary>
    /// Mirrors the insight search against the "Episodes" table, using the episode-specific lexical
    /// and ranking helpers.
    /// </summary>
    public override async Task<List<(Episode Item, float SemanticScore, float LexicalScore)>> FindSimilarEpisodesAsync(
        float[] embedding, string text, IQueryable<Episode> candidates,
        float threshold, float semanticWeight, float lexicalWeight, bool useLexicalIdf,
        int limit, CancellationToken ct = default)
    {
        var semantic = new Dictionary<Guid, float>();

        if (embedding.Length > 0)
        {
            var ids = await candidates.Where(e => e.Embedding != null).Select(e => e.Id).ToListAsync(ct);

            if (ids.Count > 0)
            {
                var vector = new Pgvector.Vector(embedding);
                double th = threshold;
                var results = await Database
                    .SqlQuery<VectorMatch>(
                        $"""
                        SELECT "Id", CAST(1.0 - ("Embedding" <=> {vector}) AS real) AS "Similarity"
                        FROM "Episodes"
                        WHERE "Id" = ANY({ids.ToArray()})
                          AND "Embedding" IS NOT NULL
                          AND (1.0 - ("Embedding" <=> {vector})) >= {th}
                        ORDER BY "Embedding" <=> {vector}
                        LIMIT {limit}
                        """)
                    .ToListAsync(ct);
                foreach (var r in results)
                    semantic[r.Id] = r.Similarity;
            }
        }

        var lexical = lexicalWeight > 0
            ? await ComputeLexicalScoresForEpisodesAsync(candidates, text, useLexicalIdf, ct)
            : new Dictionary<Guid, float>();

        return await RankAndLoadEpisodesAsync(semantic, lexical, semanticWeight, lexicalWeight, limit, ct);
    }

    /// <summary>
    /// On write, the value is relabelled as Utc without shifting its clock time, so 10:00 Local is
    /// stored as 10:00 UTC; on read, it passes through unchanged.
    /// </summary>
    private sealed class UtcDateTimeConverter() : ValueConverter<DateTime, DateTime>(
        v => DateTime.SpecifyKind(v, DateTimeKind.Utc), v => v);

    /// <summary>
    /// Null maps to null in both directions, so entities without an embedding store NULL, which the
    /// IS NOT NULL filters exclude.
    /// </summary>
    private static Pgvector.Vector? ToVector(float[]? v) => v == null ? null : new Pgvector.Vector(v);

    private static float[]? FromVector(Pgvector.Vector? v) => v?.ToArray();

    /// <summary>
    /// The aliases "Id" and "Similarity" in the raw SELECT must match these property names for
    /// SqlQuery to map the rows.
    /// </summary>
    private record VectorMatch(Guid Id, float Similarity);
}
