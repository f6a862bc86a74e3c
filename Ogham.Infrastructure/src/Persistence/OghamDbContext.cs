/*
 * Builds the shared Entity Framework Core model and a lexical-only search path for insights and
 * episodes. OnModelCreating configures the ten entity sets: enums are stored as strings, several
 * collection properties as JSON text, and join tables use composite keys with cascading deletes.
 * The abstract provider hook runs last. Search runs in two stages. A ComputeLexical method
 * projects candidate rows, tokenises them and scores them against the query, then a RankAndLoad
 * method blends those scores with a semantic map, keeps the top ids and loads the full entities.
 * In this base class the semantic map is always empty, so only lexical scores decide the ranking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Ogham.Application.Interfaces;
using Ogham.Domain.Entities;
using Ogham.Infrastructure.Retrieval;

namespace Ogham.Infrastructure.Persistence;

/// <summary>
/// Base <see cref="DbContext"/> shared by the provider-specific contexts. Maps episodes, insights,
/// tags, their join tables, audit logs, usage feedback, personal access tokens and query logs.
/// Provider-specific column types and mappings live in subclasses that implement
/// <see cref="ConfigureProviderSpecific"/>; they may also override the virtual similarity-search methods.
/// </summary>
public abstract class OghamDbContext : DbContext, IOghamDb
{
    /// <summary>
    /// Change-tracking comparer for float-array properties, exposed to subclasses. Equality is
    /// element-by-element and needs both arrays non-null. Hashing is delegated over the full
    /// length. The snapshot is a cloned copy, so an in-place edit of the array still differs from
    /// the snapshot and is detected at save time.
    /// </summary>
    protected static readonly ValueComparer<float[]> EmbeddingComparer =
        new(
            (a, b) => a != null && b != null && a.SequenceEqual(b),
            v => v == null ? 0 : EmbeddingHelpers.ComputeEmbeddingHash(v, v.Length),
            v => v == null ? null : (float[])v.Clone());

    protected OghamDbContext(DbContextOptions options) : base(options) { }

    /// <summary>
    /// Each set property calls Set&lt;T&gt;() on every access rather than holding a field, so all
    /// of them read through this context's change tracker.
    /// </summary>
    public DbSet<Episode> Episodes => Set<Episode>();
    public DbSet<Insight> Insights => Set<Insight>();
    public DbSet<Tag> Tags => Set<Tag>();
    public DbSet<EpisodeTag> EpisodeTags => Set<EpisodeTag>();
    public DbSet<InsightTag> InsightTags => Set<InsightTag>();
    public DbSet<EpisodeInsight> EpisodeInsights => Set<EpisodeInsight>();
    public DbSet<InsightAuditLog> InsightAuditLogs => Set<InsightAuditLog>();
    public DbSet<InsightUsageFeedback> InsightUsageFeedbacks => Set<InsightUsageFeedback>();
    public DbSet<PersonalAccessToken> PersonalAccessTokens => Set<PersonalAccessToken>();
    public DbSet<QueryLog> QueryLogs => Set<QueryLog>();

    /// <summary>
    /// Explicit interface member that forwards to DbContext.SaveChangesAsync, so callers holding
    /// only IOghamDb commit every change tracked by this context.
    /// </summary>
    Task<int> IOghamDb.SaveChangesAsync(CancellationToken ct) => SaveChangesAsync(ct);

    /// <summary>
    /// Base search path: only the lexical weight and text affect the result. When lexicalWeight is
    /// not positive, the lexical map is empty, the union of ids in RankAndLoadAsync is empty, and
    /// the call returns an empty list without touching the Insights table.
    /// </summary>
    public virtual async Task<List<(Insight Item, float SemanticScore, float LexicalScore)>> FindSimilarInsightsAsync(
        float[] embedding,
        string text,
        IQueryable<Insight> candidates,
        float threshold,
        float semanticWeight,
        float lexicalWeight,
        bool useLexicalIdf,
        int limit,
        CancellationToken ct = default)
    {
        // The lexical pass is skipped entirely at zero weight, which avoids the candidate query
        // and all tokenisation work.
        var lexical = lexicalWeight > 0
            ? await ComputeLexicalScoresAsync(candidates, text, useLexicalIdf, ct)
            : new Dictionary<Guid, float>();

        // The empty semantic map means every result's semantic score comes back as 0.
        return await RankAndLoadAsync(
            new Dictionary<Guid, float>(),
            lexical,
            semanticWeight,
            lexicalWeight,
            limit,
            ct);
    }

    /// <summary>
    /// Computes lexical scores for every candidate insight: tokenises the query, loads situation
    /// pattern, recommendation and tag values, optionally builds a smoothed IDF over the candidate
    /// set, and keeps only positive scores. Tokenisation and IDF work run in application code.
    /// </summary>
    protected async Task<Dictionary<Guid, float>> ComputeLexicalScoresAsync(
        IQueryable<Insight> candidates, string text, bool useIdf, CancellationToken ct)
    {
        // An empty token list ends the method before the candidate query runs, so whitespace-only
        // or unscorable text costs no database round trip.
        var queryTokens = TextTokenizer.Tokenize(text);
        if (queryTokens.Count == 0)
            return new Dictionary<Guid, float>();

        // The projection fetches only the three text inputs per insight, with tag values flattened
        // through the join table. Whole entities are never materialised here, and the full
        // candidate set is brought into memory.
        var rows = await candidates.Select(i => new
        {
            i.Id,
            i.SituationPattern,
            i.Recommendation,
            Tags = i.InsightTags.Select(it => it.Tag.Value).ToList()
        }).ToListAsync(ct);

        Func<string, float>? idf = null;
        if (useIdf)
        {
            // Document-frequency counts are kept only for query tokens. Every query token starts
            // at 0, so a token found in no row still has an entry. Ordinal comparison means
            // matches depend on the exact strings the tokenizer emits.
            var df = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var token in queryTokens)
                df[token] = 0;

            foreach (var row in rows)
            {
                // A row's token collection merges pattern, recommendation and each tag's own
                // tokens, so a query token found only in a tag still counts toward that row.
                var rowTokens = TextTokenizer.Tokenize($"{row.SituationPattern} {row.Recommendation}");
                foreach (var t in row.Tags)
                {
                    foreach (var tt in TextTokenizer.Tokenize(t))
                        rowTokens.Add(tt);
                }
                // Each query token is tested once per row with Contains. A row therefore adds at
                // most 1 to a token's count, however often the token appears in it.
                foreach (var token in queryTokens)
                {
                    if (rowTokens.Contains(token))
                        df[token]++;
                }
            }

            // Smoothed IDF: ln((n+1)/(d+1)) + 1. With n = 9 rows and a token in 4 of them:
            // ln(10/5) + 1 ≈ 1.69. In none: ln(10) + 1 ≈ 3.30. In all 9: ln(1) + 1 = 1. Since d
            // never exceeds n, every weight is at least 1.
            var n = rows.Count;
            idf = token =>
            {
                var d = df.TryGetValue(token, out var count) ? count : 0;
                return (float)(Math.Log((n + 1) / (double)(d + 1)) + 1.0);
            };
        }

        // Scores come from LexicalScorer with the tokenised query, the two texts, the tag values
        // and the IDF function, which is null when useIdf is false.
        var scores = new Dictionary<Guid, float>();
        foreach (var row in rows)
        {
            var score = LexicalScorer.Score(
                queryTokens, row.SituationPattern, row.Recommendation, row.Tags, idf);
            // Only strictly positive scores are stored, so candidates sharing nothing with the
            // query never enter ranking.
            if (score > 0f)
                scores[row.Id] = score;
        }

        return scores;
    }

    /// <summary>
    /// Blends per-Insight semantic and lexical scores with the given weights, ranks the union
    /// descending (ties broken on Insight id for determinism), and loads the top
    /// <paramref name="limit"/> Insights with their tags, linked episodes and usage feedback.
    /// Ranking and top-N selection run in application code; only the identifier set is pushed
    /// down to SQL.
    /// </summary>
    protected async Task<List<(Insight Item, float SemanticScore, float LexicalScore)>> RankAndLoadAsync(
        IReadOnlyDictionary<Guid, float> semantic,
        IReadOnlyDictionary<Guid, float> lexical,
        float semanticWeight,
        float lexicalWeight,
        int limit,
        CancellationToken ct)
    {
        // The candidate ids are the union of both maps. An id in only one map is scored with 0 for
        // the other signal.
        var ids = new HashSet<Guid>(semantic.Keys);
        foreach (var id in lexical.Keys) ids.Add(id);
        if (ids.Count == 0)
            return new List<(Insight, float, float)>();

        // The blend is semanticWeight*sem + lexicalWeight*lex. With weights 0.7/0.3, sem 0 and lex
        // 2.0 the blend is 0.6. Rows with a blend of 0 or less are dropped. Sorting is descending
        // by blend, equal blends are ordered by Guid, and Take(limit) keeps the head.
        var ranked = ids
            .Select(id =>
            {
                var sem = semantic.TryGetValue(id, out var s) ? s : 0f;
                var lex = lexical.TryGetValue(id, out var l) ? l : 0f;
                return (Id: id, Semantic: sem, Lexical: lex, Blended: semanticWeight * sem + lexicalWeight * lex);
            })
            .Where(x => x.Blended > 0f)
            .OrderByDescending(x => x.Blended)
            .ThenBy(x => x.Id)
            .Take(limit)
            .ToList();
        // A limit of 0, or every blend being non-positive, leaves nothing to load and skips the
        // database query.
        if (ranked.Count == 0)
            return new List<(Insight, float, float)>();

        var topIds = ranked.Select(x => x.Id).ToList();
        // Only the chosen ids reach SQL, through Contains on a list. Tags, linked episodes and
        // usage feedback are eagerly loaded so callers receive complete insights.
        var loaded = await Insights
            .Include(i => i.InsightTags).ThenInclude(it => it.Tag)
            .Include(i => i.EpisodeInsights).ThenInclude(ei => ei.Episode)
            .Include(i => i.UsageFeedbacks)
            .Where(i => topIds.Contains(i.Id))
            .ToListAsync(ct);
        // The database returns rows in no guaranteed order, so results are re-read through ranked
        // to restore the blend order.
        var byId = loaded.ToDictionary(i => i.Id);

        // An id that no longer matches a row when loaded is silently dropped. The tuple carries
        // the raw semantic and lexical scores, not the blended value.
        return ranked
            .Where(x => byId.ContainsKey(x.Id))
            .Select(x => (byId[x.Id], x.Semantic, x.Lexical))
            .ToList();
    }

    /// <inheritdoc />
    public virtual async Task<List<(Episode Item, float SemanticScore, float LexicalScore)>> FindSimilarEpisodesAsync(
        float[] embedding,
        string text,
        IQueryable<Episode> candidates,
        float threshold,
        float semanticWeight,
        float lexicalWeight,
        bool useLexicalIdf,
        int limit,
        CancellationToken ct = default)
    {
        // Mirrors the insight path: at a lexical weight of zero or less, no candidate query runs
        // and the ranking stage returns an empty list.
        var lexical = lexicalWeight > 0
            ? await ComputeLexicalScoresForEpisodesAsync(candidates, text, useLexicalIdf, ct)
            : new Dictionary<Guid, float>();

        return await RankAndLoadEpisodesAsync(
            new Dictionary<Guid, float>(),
            lexical,
            semanticWeight,
            lexicalWeight,
            limit,
            ct);
    }

    /// <summary>
    /// Computes lexical scores for candidate Episodes: tokenises the query, loads situation,
    /// chosen option, reasoning and tag values, optionally builds a smoothed IDF over the
    /// candidate set, and keeps only positive scores. Tokenisation and IDF work run in
    /// application code.
    /// </summary>
    protected async Task<Dictionary<Guid, float>> ComputeLexicalScoresForEpisodesAsync(
        IQueryable<Episode> candidates, string text, bool useIdf, CancellationToken ct)
    {
        // An empty query token list returns before any episode rows are read.
        var queryTokens = TextTokenizer.Tokenize(text);
        if (queryTokens.Count == 0)
            return new Dictionary<Guid, float>();

        // The projection pulls the situation, chosen option, reasoning and flattened tag values
        // for the whole candidate set into memory.
        var rows = await candidates.Select(e => new
        {
            e.Id,
            e.Situation,
            e.DecisionChosenOption,
            e.DecisionReasoning,
            Tags = e.EpisodeTags.Select(et => et.Tag.Value).ToList()
        }).ToListAsync(ct);

        Func<string, float>? idf = null;
        if (useIdf)
        {
            var df = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var token in queryTokens)
                df[token] = 0;

            foreach (var row in rows)
            {
                // Document frequency for episodes is counted over all three text fields plus tag
                // tokens, with each row adding at most 1 per query token.
                var rowTokens = TextTokenizer.Tokenize($"{row.Situation} {row.DecisionChosenOption} {row.DecisionReasoning}");
                foreach (var t in row.Tags)
                {
                    foreach (var tt in TextTokenizer.Tokenize(t))
                        rowTokens.Add(tt);
                }
                foreach (var token in queryTokens)
                {
                    if (rowTokens.Contains(token))
                        df[token]++;
                }
            }

            // Same smoothing as the insight path: with n = 4 rows and a token in 1, the weight is
            // ln(5/2) + 1 ≈ 1.92.
            var n = rows.Count;
            idf = token =>
            {
                var d = df.TryGetValue(token, out var count) ? count : 0;
                return (float)(Math.Log((n + 1) / (double)(d + 1)) + 1.0);
            };
        }

        var scores = new Dictionary<Guid, float>();
        foreach (var row in rows)
        {
            // Situation is passed as the first text and the chosen option and reasoning are joined
            // with a space as the second. The two-text scorer is reused this way, and the IDF
            // counts stay over the same words.
            var score = LexicalScorer.Score(
                queryTokens,
                row.Situation,
                $"{row.DecisionChosenOption} {row.DecisionReasoning}",
                row.Tags,
                idf);
            if (score > 0f)
                scores[row.Id] = score;
        }

        return scores;
    }

    /// <summary>
    /// Blends per-Episode semantic and lexical scores with the given weights, ranks the union
    /// descending (ties broken on Episode id for determinism), and loads the top
    /// <paramref name="limit"/> Episodes with their tags and insight links. Ranking and top-N
    /// selection run in application code; only the identifier set is pushed down to SQL.
    /// </summary>
    protected async Task<List<(Episode Item, float SemanticScore, float LexicalScore)>> RankAndLoadEpisodesAsync(
        IReadOnlyDictionary<Guid, float> semantic,
        IReadOnlyDictionary<Guid, float> lexical,
        float semanticWeight,
        float lexicalWeight,
        int limit,
        CancellationToken ct)
    {
        // The same union, blend, filter, tie-break and limit rules as RankAndLoadAsync apply,
        // keyed by episode id.
        var ids = new HashSet<Guid>(semantic.Keys);
        foreach (var id in lexical.Keys) ids.Add(id);
        if (ids.Count == 0)
            return new List<(Episode, float, float)>();

        var ranked = ids
            .Select(id =>
            {
                var sem = semantic.TryGetValue(id, out var s) ? s : 0f;
                var lex = lexical.TryGetValue(id, out var l) ? l : 0f;
                return (Id: id, Semantic: sem, Lexical: lex, Blended: semanticWeight * sem + lexicalWeight * lex);
            })
            .Where(x => x.Blended > 0f)
            .OrderByDescending(x => x.Blended)
            .ThenBy(x => x.Id)
            .Take(limit)
            .ToList();
        if (ranked.Count == 0)
            return new List<(Episode, float, float)>();

        var topIds = ranked.Select(x => x.Id).ToList();
        // Episode tags are loaded with their Tag rows. Insight links are loaded as join rows only;
        // the linked Insight entities are not included.
        var loaded = await Episodes
            .Include(e => e.EpisodeTags).ThenInclude(et => et.Tag)
            .Include(e => e.EpisodeInsights)
            .Where(e => topIds.Contains(e.Id))
            .ToListAsync(ct);
        var byId = loaded.ToDictionary(e => e.Id);

        // Results follow the ranked order, and ids missing from the loaded set are dropped.
        return ranked
            .Where(x => byId.ContainsKey(x.Id))
            .Select(x => (byId[x.Id], x.Semantic, x.Lexical))
            .ToList();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base call runs first so that any convention-level setup precedes the explicit entity
        // configuration below.
        base.OnModelCreating(modelBuilder);

        ConfigureEpisode(modelBuilder);
        ConfigureInsight(modelBuilder);
        ConfigureTag(modelBuilder);
        ConfigureEpisodeTag(modelBuilder);
        ConfigureInsightTag(modelBuilder);
        ConfigureEpisodeInsight(modelBuilder);
        ConfigureInsightAuditLog(modelBuilder);
        ConfigureInsightUsageFeedback(modelBuilder);
        ConfigurePersonalAccessToken(modelBuilder);
        ConfigureQueryLog(modelBuilder);

        // The provider hook runs after all shared configuration, so a subclass's later calls on
        // the same entity or property take precedence over the shared settings.
        ConfigureProviderSpecific(modelBuilder);
    }

    /// <summary>
    /// Every concrete context must supply provider-specific mapping here, even if it adds nothing.
    /// </summary>
    protected abstract void ConfigureProviderSpecific(ModelBuilder modelBuilder);

    private static void ConfigureEpisode(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Episode>(e =>
        {
            // ValueGeneratedNever means the database assigns no key, so each new Episode must
            // carry its Guid before it is added.
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedNever();

            e.Property(x => x.ClientSystemName).IsRequired().HasMaxLength(256);
            e.Property(x => x.ClientSystemVersion).HasMaxLength(128);
            e.Property(x => x.ClientInstanceId).HasMaxLength(256);

            e.Property(x => x.WorkflowType).HasMaxLength(256);
            e.Property(x => x.WorkflowGoal).HasMaxLength(1024);
            e.Property(x => x.WorkflowPhase).HasMaxLength(256);

            e.Property(x => x.AgentId).HasMaxLength(256);
            e.Property(x => x.AgentType).HasMaxLength(256);
            e.Property(x => x.StepName).HasMaxLength(256);

            e.Property(x => x.TaskDescription).HasMaxLength(2048);
            e.Property(x => x.Situation).IsRequired();

            e.Property(x => x.DecisionChosenOption).IsRequired();
            e.Property(x => x.DecisionReasoning).IsRequired();

            e.Property(x => x.OutcomeDescription).HasMaxLength(2048);
            e.Property(x => x.HumanFeedbackComment).HasMaxLength(2048);
            e.Property(x => x.HumanFeedbackReviewer).HasMaxLength(256);

            // Enums are stored as their names, so renaming an enum member stops existing rows from
            // reading back. Nullable enums map to nullable string columns.
            e.Property(x => x.EscalationType).HasConversion<string>().IsRequired();
            e.Property(x => x.OutcomeResult).HasConversion<string?>();
            e.Property(x => x.HumanFeedbackRating).HasConversion<string?>();
            e.Property(x => x.Quality).HasConversion<string>().IsRequired();
            e.Property(x => x.DistillationStatus).HasConversion<string>().IsRequired();

            // The options list is stored as JSON text. The comparer compares serialised JSON and
            // snapshots by a serialise-deserialise round trip, which gives a deep copy so element
            // edits made in place are still detected.
            e.Property(x => x.Options).IsRequired(false)
                .HasConversion(
                    v => v == null ? null : System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null),
                    v => v == null ? null : System.Text.Json.JsonSerializer.Deserialize<List<Domain.ValueObjects.EpisodeOption>>(v, (System.Text.Json.JsonSerializerOptions?)null))
                .HasColumnType("TEXT")
                .Metadata.SetValueComparer(new ValueComparer<List<Domain.ValueObjects.EpisodeOption>>(
                    (a, b) => System.Text.Json.JsonSerializer.Serialize(a, (System.Text.Json.JsonSerializerOptions?)null) == System.Text.Json.JsonSerializer.Serialize(b, (System.Text.Json.JsonSerializerOptions?)null),
                    v => v == null ? 0 : System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null).GetHashCode(),
                    v => v == null ? null : System.Text.Json.JsonSerializer.Deserialize<List<Domain.ValueObjects.EpisodeOption>>(System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null), (System.Text.Json.JsonSerializerOptions?)null)));
            // The debate trace is round-tripped through JSON into a TEXT column, and a null value
            // stays null in both directions.
            e.Property(x => x.DebateTrace)
                .HasConversion(
                    v => v == null ? null : System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null),
                    v => v == null ? null : System.Text.Json.JsonSerializer.Deserialize<Domain.ValueObjects.DebateTrace>(v, (System.Text.Json.JsonSerializerOptions?)null))
                .HasColumnType("TEXT");
            // The metrics dictionary uses the same JSON conversion and JSON-based comparer as
            // Options. Key order affects the serialised text and therefore equality.
            e.Property(x => x.OutcomeMetrics)
                .HasConversion(
                    v => v == null ? null : System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null),
                    v => v == null ? null : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(v, (System.Text.Json.JsonSerializerOptions?)null))
                .HasColumnType("TEXT")
                .Metadata.SetValueComparer(new ValueComparer<Dictionary<string, string>>(
                    (a, b) => System.Text.Json.JsonSerializer.Serialize(a, (System.Text.Json.JsonSerializerOptions?)null) == System.Text.Json.JsonSerializer.Serialize(b, (System.Text.Json.JsonSerializerOptions?)null),
                    v => v == null ? 0 : System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null).GetHashCode(),
                    v => v == null ? null : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null), (System.Text.Json.JsonSerializerOptions?)null)));

            // Embedding is left out of the shared model, so nothing configured here reads or
            // writes it.
            e.Ignore(x => x.Embedding);

            // PatId is mapped as a plain column with no relationship configured in this method.
            e.Property(x => x.PatId);

            // These indexes cover lookups by client system, distillation status and creation time.
            e.HasIndex(x => x.ClientSystemName);
            e.HasIndex(x => x.DistillationStatus);
            e.HasIndex(x => x.CreatedAt);
        });
    }

    private static void ConfigureInsight(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Insight>(e =>
        {
            // Insight keys are also supplied by application code, never generated by the database.
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedNever();

            e.Property(x => x.SituationPattern).IsRequired();
            e.Property(x => x.Recommendation).IsRequired();
            e.Property(x => x.Keywords).HasMaxLength(2048);

            e.Property(x => x.Confidence).IsRequired();
            e.Property(x => x.RelevanceScore).IsRequired();

            // Category and Status are stored as enum names, so filters on them compare against
            // string values in the indexed columns.
            e.Property(x => x.Category).HasConversion<string>().IsRequired();
            e.Property(x => x.Status).HasConversion<string>().IsRequired();

            // Insight embeddings are likewise kept out of the shared mapping.
            e.Ignore(x => x.Embedding);

            e.HasIndex(x => x.Status);
            e.HasIndex(x => x.Category);
            e.HasIndex(x => x.RelevanceScore);
        });
    }

    private static void ConfigureTag(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Tag>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedNever();

            // Tag values are unique at the database level, so saving a second Tag with an existing
            // value fails on commit rather than merging.
            e.Property(x => x.Value).IsRequired().HasMaxLength(256);
            e.HasIndex(x => x.Value).IsUnique();
        });
    }

    private static void ConfigureEpisodeTag(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<EpisodeTag>(e =>
        {
            // The composite key allows one link row per episode-tag pair, so adding the same pair
            // twice in a context conflicts.
            e.HasKey(x => new { x.EpisodeId, x.TagId });

            // Deleting either an episode or a tag removes its link rows through the cascade,
            // leaving the other side intact.
            e.HasOne(x => x.Episode).WithMany(x => x.EpisodeTags)
                .HasForeignKey(x => x.EpisodeId).OnDelete(DeleteBehavior.Cascade);

            e.HasOne(x => x.Tag).WithMany(x => x.EpisodeTags)
                .HasForeignKey(x => x.TagId).OnDelete(DeleteBehavior.Cascade);
        });
    }

    private static void ConfigureInsightTag(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<InsightTag>(e =>
        {
            // The insight-tag link follows the same rules: one row per pair, removed when either
            // end is deleted.
            e.HasKey(x => new { x.InsightId, x.TagId });

            e.HasOne(x => x.Insight).WithMany(x => x.InsightTags)
                .HasForeignKey(x => x.InsightId).OnDelete(DeleteBehavior.Cascade);

            e.HasOne(x => x.Tag).WithMany(x => x.InsightTags)
                .HasForeignKey(x => x.TagId).OnDelete(DeleteBehavior.Cascade);
        });
    }

    private static void ConfigureEpisodeInsight(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<EpisodeInsight>(e =>
        {
            // Episode-insight links are unique per pair and are cascaded from both sides.
            e.HasKey(x => new { x.EpisodeId, x.InsightId });

            e.HasOne(x => x.Episode).WithMany(x => x.EpisodeInsights)
                .HasForeignKey(x => x.EpisodeId).OnDelete(DeleteBehavior.Cascade);

            e.HasOne(x => x.Insight).WithMany(x => x.EpisodeInsights)
                .HasForeignKey(x => x.InsightId).OnDelete(DeleteBehavior.Cascade);
        });
    }

    private static void ConfigureInsightAuditLog(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<InsightAuditLog>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedNever();

            // The audit action is stored by enum name. Actor is required and capped at 256
            // characters.
            e.Property(x => x.Action).HasConversion<string>().IsRequired();
            e.Property(x => x.Actor).IsRequired().HasMaxLength(256);
            e.Property(x => x.Comment).HasMaxLength(2048);

            // Audit entries belong to their insight and are deleted with it.
            e.HasOne(x => x.Insight).WithMany(x => x.AuditLogs)
                .HasForeignKey(x => x.InsightId).OnDelete(DeleteBehavior.Cascade);

            e.HasIndex(x => x.InsightId);
            e.HasIndex(x => x.OccurredAt);
        });
    }

    private static void ConfigureInsightUsageFeedback(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<InsightUsageFeedback>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedNever();

            // The feedback rating is stored by name. PatId and QueryLogId are plain columns with
            // no foreign key configured here.
            e.Property(x => x.Rating).HasConversion<string>().IsRequired();
            e.Property(x => x.ClientSystemName).HasMaxLength(256);
            e.Property(x => x.Comment).HasMaxLength(2048);
            e.Property(x => x.PatId);
            e.Property(x => x.QueryLogId);

            // Usage feedback is deleted along with its insight.
            e.HasOne(x => x.Insight).WithMany(x => x.UsageFeedbacks)
                .HasForeignKey(x => x.InsightId).OnDelete(DeleteBehavior.Cascade);

            e.HasIndex(x => x.InsightId);
        });
    }

    private static void ConfigurePersonalAccessToken(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<PersonalAccessToken>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedNever();

            e.Property(x => x.Name).IsRequired().HasMaxLength(256);
            // The token hash is capped at 64 characters and indexed as unique, so two tokens
            // cannot share a hash.
            e.Property(x => x.KeyHash).IsRequired().HasMaxLength(64);
            e.Property(x => x.Scopes).IsRequired();
            // The database default for FairUseApplies is true.
            e.Property(x => x.FairUseApplies).IsRequired().HasDefaultValue(true);

            e.HasIndex(x => x.KeyHash).IsUnique();
        });
    }

    private static void ConfigureQueryLog(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<QueryLog>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedNever();

            e.Property(x => x.Situation).IsRequired();
            // Mode is required and limited to 16 characters. FilterCategory is capped at 64.
            e.Property(x => x.Mode).IsRequired().HasMaxLength(16);
            e.Property(x => x.ClientSystemName).HasMaxLength(256);
            e.Property(x => x.ClientInstanceId).HasMaxLength(256);
            e.Property(x => x.FilterCategory).HasMaxLength(64);

            // Filter tag and status lists are stored as nullable JSON text, with the same
            // serialise-and-compare change tracking used for episode options.
            e.Property(x => x.FilterTags)
                .HasConversion(
                    v => v == null ? null : System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null),
                    v => v == null ? null : System.Text.Json.JsonSerializer.Deserialize<List<string>>(v, (System.Text.Json.JsonSerializerOptions?)null))
                .HasColumnType("TEXT")
                .Metadata.SetValueComparer(new ValueComparer<List<string>>(
                    (a, b) => System.Text.Json.JsonSerializer.Serialize(a, (System.Text.Json.JsonSerializerOptions?)null) == System.Text.Json.JsonSerializer.Serialize(b, (System.Text.Json.JsonSerializerOptions?)null),
                    v => v == null ? 0 : System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null).GetHashCode(),
                    v => v == null ? null : System.Text.Json.JsonSerializer.Deserialize<List<string>>(System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null), (System.Text.Json.JsonSerializerOptions?)null)));
            e.Property(x => x.FilterStatus)
                .HasConversion(
                    v => v == null ? null : System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null),
                    v => v == null ? null : System.Text.Json.JsonSerializer.Deserialize<List<string>>(v, (System.Text.Json.JsonSerializerOptions?)null))
                .HasColumnType("TEXT")
                .Metadata.SetValueComparer(new ValueComparer<List<string>>(
                    (a, b) => System.Text.Json.JsonSerializer.Serialize(a, (System.Text.Json.JsonSerializerOptions?)null) == System.Text.Json.JsonSerializer.Serialize(b, (System.Text.Json.JsonSerializerOptions?)null),
                    v => v == null ? 0 : System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null).GetHashCode(),
                    v => v == null ? null : System.Text.Json.JsonSerializer.Deserialize<List<string>>(System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null), (System.Text.Json.JsonSerializerOptions?)null)));
            // ReturnedInsights is never null in memory: a JSON null read from the column becomes
            // an empty list, both on load and in snapshots.
            e.Property(x => x.ReturnedInsights)
                .HasConversion(
                    v => System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null),
                    v => System.Text.Json.JsonSerializer.Deserialize<List<QueryLogInsight>>(v, (System.Text.Json.JsonSerializerOptions?)null) ?? new List<QueryLogInsight>())
                .HasColumnType("TEXT")
                .Metadata.SetValueComparer(new ValueComparer<List<QueryLogInsight>>(
                    (a, b) => System.Text.Json.JsonSerializer.Serialize(a, (System.Text.Json.JsonSerializerOptions?)null) == System.Text.Json.JsonSerializer.Serialize(b, (System.Text.Json.JsonSerializerOptions?)null),
                    v => v == null ? 0 : System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null).GetHashCode(),
                    v => System.Text.Json.JsonSerializer.Deserialize<List<QueryLogInsight>>(System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null), (System.Text.Json.JsonSerializerOptions?)null) ?? new List<QueryLogInsight>()));

            // Deleting a personal access token keeps its query logs and sets their PatId to null.
            e.HasOne(x => x.Pat).WithMany().HasForeignKey(x => x.PatId).IsRequired(false).OnDelete(DeleteBehavior.SetNull);

            // Indexes support time-ordered queries and filtering by token and by client system.
            e.HasIndex(x => x.Timestamp);
            e.HasIndex(x => x.PatId);
            e.HasIndex(x => x.ClientSystemName);
        });
    }
}
