using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Ogham.Application.Interfaces;
using Ogham.Domain.Entities;
using Ogham.Domain.Enums;
using Ogham.Infrastructure.Persistence;

namespace Ogham.Tests;

/// <summary>
/// An open in-memory SQLite database migrated with the shipped migrations; <see cref="Db"/> plays
/// the scope's context and <see cref="Fresh"/> reads back what was saved.
/// </summary>
public sealed class SqliteStore : IDisposable
{
    private readonly SqliteConnection _connection = new("Data Source=:memory:");

    public SqliteStore()
    {
        _connection.Open();
        Db = Fresh();
        Db.Database.Migrate();
    }

    public SqliteDbContext Db { get; }

    public SqliteDbContext Fresh() =>
        new(new DbContextOptionsBuilder<SqliteDbContext>().UseSqlite(_connection).Options);

    public Insight AddInsight(string pattern, float[]? embedding = null, InsightStatus status = InsightStatus.Validated,
        float confidence = 1f, int ageDays = 0, params string[] tags)
    {
        var insight = new Insight
        {
            Id = Guid.NewGuid(), SituationPattern = pattern, Recommendation = "do it", Embedding = embedding,
            Status = status, Confidence = confidence, RelevanceScore = 1f, CreatedAt = DateTime.UtcNow.AddDays(-ageDays),
        };
        foreach (var tag in tags)
            insight.InsightTags.Add(new InsightTag { Tag = new Tag { Id = Guid.NewGuid(), Value = tag, HalfLifeDays = 10 } });
        Db.Insights.Add(insight);
        Db.SaveChanges();
        return insight;
    }

    public Episode AddEpisode(string situation, EpisodeQuality quality = EpisodeQuality.Complete, Guid? patId = null,
        OutcomeResult? outcome = null, string client = "client")
    {
        var episode = new Episode
        {
            Id = Guid.NewGuid(), ClientSystemName = client, Situation = situation, DecisionChosenOption = "chose",
            DecisionReasoning = "because", Quality = quality, PatId = patId, OutcomeResult = outcome, CreatedAt = DateTime.UtcNow,
        };
        Db.Episodes.Add(episode);
        Db.SaveChanges();
        return episode;
    }

    public void Dispose()
    {
        Db.Dispose();
        _connection.Dispose();
    }
}

/// <summary>
/// Embeds a text as the presence of each vocabulary word; a text containing "boom" fails.
/// </summary>
public sealed class BagEmbedder(params string[] vocabulary) : IEmbeddingClient
{
    public Task<float[]> EmbedAsync(string text, CancellationToken ct = default)
    {
        var lower = text.ToLowerInvariant();
        if (lower.Contains("boom"))
            throw new InvalidOperationException("embedding failed");
        return Task.FromResult(vocabulary.Select(w => lower.Contains(w) ? 1f : 0f).ToArray());
    }
}

/// <summary>
/// Answers every prompt with the same reply and keeps the prompts it was given.
/// </summary>
public sealed class ScriptedLlm(string reply) : ILlmClient
{
    public List<string> Prompts { get; } = [];

    public Task<string> CompleteAsync(string prompt, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        Prompts.Add(prompt);
        return Task.FromResult(reply);
    }
}
