/*
 * Abstracts the Entity Framework Core context, so services work with DbSets and save changes
 * without depending on a concrete database class. It also exposes similarity search for insights
 * and episodes that scores each hit both semantically and lexically.
 */
using Microsoft.EntityFrameworkCore;
using Ogham.Domain.Entities;

namespace Ogham.Application.Interfaces;

public interface IOghamDb
{
    DbSet<Episode> Episodes { get; }
    DbSet<Insight> Insights { get; }
    DbSet<Tag> Tags { get; }
    DbSet<EpisodeTag> EpisodeTags { get; }
    DbSet<InsightTag> InsightTags { get; }
    DbSet<EpisodeInsight> EpisodeInsights { get; }
    DbSet<InsightAuditLog> InsightAuditLogs { get; }
    DbSet<InsightUsageFeedback> InsightUsageFeedbacks { get; }
    DbSet<PersonalAccessToken> PersonalAccessTokens { get; }
    DbSet<QueryLog> QueryLogs { get; }

    /// <summary>
    /// Changes tracked through the DbSets are written to the database only when this call is
    /// awaited.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken ct = default);

    /// <summary>
    /// Scores the supplied candidate query against an embedding and the raw text; each result
    /// carries separate semantic and lexical scores, and the threshold, the two weights, the IDF
    /// flag and the limit steer ranking and cut-off.
    /// </summary>
    Task<List<(Insight Item, float SemanticScore, float LexicalScore)>> FindSimilarInsightsAsync(
        float[] embedding,
        string text,
        IQueryable<Insight> candidates,
        float threshold,
        float semanticWeight,
        float lexicalWeight,
        bool useLexicalIdf,
        int limit,
        CancellationToken ct = default);

    /// <summary>
    /// Same contract as FindSimilarInsightsAsync, applied to episodes.
    /// </summary>
    Task<List<(Episode Item, float SemanticScore, float LexicalScore)>> FindSimilarEpisodesAsync(
        float[] embedding,
        string text,
        IQueryable<Episode> candidates,
        float threshold,
        float semanticWeight,
        float lexicalWeight,
        bool useLexicalIdf,
        int limit,
        CancellationToken ct = default);
}
