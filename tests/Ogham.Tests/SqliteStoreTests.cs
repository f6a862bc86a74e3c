/*
 * Checks the persistence layer itself on a fresh SQLite store: that the shipped migrations build
 * the current model, that embeddings survive a save and an in-place edit, and how the hybrid
 * insight search blends semantic and lexical scores.
 */
using Microsoft.EntityFrameworkCore;

namespace Ogham.Tests;

public class SqliteStoreTests
{
    [Fact]
    public void Shipped_migrations_apply_from_empty_and_match_the_model()
    {
        using var store = new SqliteStore();
        // Every migration is applied and the model has no change that lacks one.
        Assert.Equal(store.Db.Database.GetMigrations(), store.Db.Database.GetAppliedMigrations());
        Assert.False(store.Db.Database.HasPendingModelChanges());
    }

    [Fact]
    public void Embedding_round_trips_and_an_in_place_edit_is_saved()
    {
        using var store = new SqliteStore();
        float[] vector = [0.1f, -2.5e-3f, 1f / 3];
        var episode = store.AddEpisode("s");
        episode.Embedding = vector;
        store.Db.SaveChanges();
        using (var read = store.Fresh())
            Assert.Equal(vector, read.Episodes.Single().Embedding);

        // The array is changed in place, not replaced, so the save only writes it if change
        // tracking compares element values.
        episode.Embedding[0] = 7f;
        store.Db.SaveChanges();
        using (var read = store.Fresh())
            Assert.Equal(7f, read.Episodes.Single().Embedding![0]);
    }

    [Fact]
    public async Task Hybrid_search_ranks_by_blended_score_within_threshold_and_limit()
    {
        using var store = new SqliteStore();
        var semanticOnly = store.AddInsight("deploy pipeline", [1, 0, 0]);
        var both = store.AddInsight("cache invalidation", [0.8f, 0.6f, 0]);
        var lexicalOnly = store.AddInsight("invalidation", [0, 1, 0], tags: "cache");
        // Its cosine with the query is about 0.29, under the 0.35 threshold, and its text shares
        // no query word.
        store.AddInsight("below threshold", [0.3f, 1, 0]);
        // A two-element vector does not match the three-element query's dimension and is expected
        // to be left out.
        store.AddInsight("other dimension", [1, 0]);

        async Task<List<(Ogham.Domain.Entities.Insight Item, float SemanticScore, float LexicalScore)>> Search(int limit) =>
            await store.Db.FindSimilarInsightsAsync([1, 0, 0], "cache invalidation", store.Db.Insights, 0.35f, 0.6f, 0.3f, false, limit);

        var all = await Search(10);
        // Weighting semantic by 0.6 and lexical by 0.3 gives blends of 0.63, 0.6 and 0.225, which
        // is the expected order.
        Assert.Equal([both.Id, semanticOnly.Id, lexicalOnly.Id], all.Select(r => r.Item.Id));
        Assert.Equal(0.8f, all[0].SemanticScore, 4);
        Assert.Equal(0.5f, all[0].LexicalScore, 4);
        Assert.Equal((0f, 0.75f), (all[2].SemanticScore, all[2].LexicalScore));
        Assert.Equal([both.Id, semanticOnly.Id], (await Search(2)).Select(r => r.Item.Id));
    }
}
