/*
 * Runs the real program against a PGlite server with pgvector that all classes in the "pglite"
 * collection share; xUnit runs tests of one collection one after another. Each test calls NewHost,
 * which empties the database, so every test starts from a schema the program has just created.
 * Embeddings are 1536-float vectors with only a few nonzero entries, which makes the expected
 * similarities easy to compute. The tests cover schema creation, the vector column round trip,
 * similarity search in SQL, and query logs with the heat map built from them.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Ogham.Application.Interfaces;
using Ogham.Domain.Entities;
using Ogham.Domain.Enums;
using Ogham.Infrastructure.Persistence;

namespace Ogham.Tests;

/// <summary>
/// The PGlite server of stubs/pglite (PostgreSQL with pgvector) on a free loopback port, started
/// once for the PostgreSQL tests and stopped after them.
/// </summary>
public sealed class PgliteServer : IDisposable
{
    /// <summary>
    /// The process id that start.sh prints, used to stop the server in Dispose.
    /// </summary>
    private readonly int _pid;

    // PGlite runs one statement stream for all its connections, so the program keeps one.
    public string ConnectionString { get; }

    public PgliteServer()
    {
        // Binding to port 0 lets the OS pick a free loopback port, which is released again for the
        // server to use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder to the folder holding Ogham.slnx, where
        // stubs/pglite lives.
        while (!File.Exists(Path.Combine(root, "Ogham.slnx")))
            root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root))!;
        using var start = Process.Start(new ProcessStartInfo("bash", [Path.Combine(root, "stubs", "pglite", "start.sh"), $"{port}"])
        {
            RedirectStandardOutput = true,
        })!;
        // Reads all output before WaitForExit so a full output pipe cannot block the script;
        // int.Parse accepts the trailing newline.
        var pid = start.StandardOutput.ReadToEnd();
        start.WaitForExit();
        if (start.ExitCode != 0)
            throw new InvalidOperationException($"stubs/pglite/start.sh failed with {start.ExitCode}");
        _pid = int.Parse(pid);
        ConnectionString = $"Host=127.0.0.1;Port={port};Username=postgres;Password=postgres;Database=postgres;Maximum Pool Size=1";
    }

    /// <summary>
    /// The real program on this server after emptying its database, so the program creates the
    /// schema anew at start.
    /// </summary>
    public TestHost NewHost()
    {
        // With Pooling=false the connection really closes on dispose instead of staying idle in a
        // pool.
        using (var connection = new NpgsqlConnection(ConnectionString + ";Pooling=false"))
        {
            connection.Open();
            // Dropping public with CASCADE removes everything in it, so the next start must create
            // the tables and the vector extension again, which the first test checks.
            using var drop = new NpgsqlCommand("DROP SCHEMA public CASCADE; CREATE SCHEMA public", connection);
            drop.ExecuteNonQuery();
        }
        return new TestHost(("Ogham:Database:Provider", "postgresql"), ("Ogham:Database:ConnectionString", ConnectionString));
    }

    public void Dispose() => Process.GetProcessById(_pid).Kill();
}

/// <summary>
/// Ties PgliteServer to the "pglite" collection, so one server is started for all its tests and
/// disposed after them.
/// </summary>
[CollectionDefinition("pglite")]
public sealed class PgliteCollection : ICollectionFixture<PgliteServer>;

[Collection("pglite")]
public class PostgreSqlTests(PgliteServer pg)
{
    /// <summary>
    /// Builds a zero vector of 1536 floats with the given entries set; for example, Vector((0, 1f))
    /// is the unit vector on the first axis.
    /// </summary>
    private static float[] Vector(params (int Index, float Value)[] parts)
    {
        var v = new float[1536];
        foreach (var (index, value) in parts)
            v[index] = value;
        return v;
    }

    /// <summary>
    /// Each call gets its own scope and DbContext, so reads never see entities tracked by an
    /// earlier call.
    /// </summary>
    private static async Task WithDb(TestHost host, Func<OghamDbContext, Task> act)
    {
        using var scope = host.Services.CreateScope();
        await act(scope.ServiceProvider.GetRequiredService<OghamDbContext>());
    }

    /// <summary>
    /// Maps any text to the first axis, the same vector the seeded rows use, so the query's
    /// similarity to them is 1.
    /// </summary>
    private sealed class FirstAxisEmbedding : IEmbeddingClient
    {
        public Task<float[]> EmbedAsync(string text, CancellationToken ct = default) => Task.FromResult(Vector((0, 1f)));
    }

    [Fact]
    public async Task Start_creates_the_schema_with_the_vector_extension()
    {
        using var host = pg.NewHost();
        var client = host.Client();
        // No escalationType is sent, and the episode is still created.
        var response = await client.PostAsJsonAsync("/api/v1/agent/episodes", new
        {
            clientSystemName = "sys", situation = "s", decisionChosenOption = "o", decisionReasoning = "r", domainTags = new[] { "t" }
        });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var id = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("episodeId").GetString();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/api/v1/agent/episodes/{id}")).StatusCode);

        await WithDb(host, async db =>
        {
            Assert.Equal(["vector"], await db.Database.SqlQueryRaw<string>(
                "SELECT extname AS \"Value\" FROM pg_extension WHERE extname = 'vector'").ToListAsync());
            // Two columns named Embedding exist, both of type vector.
            Assert.Equal(["vector", "vector"], await db.Database.SqlQueryRaw<string>(
                "SELECT udt_name::text AS \"Value\" FROM information_schema.columns WHERE column_name = 'Embedding'").ToListAsync());
        });
    }

    [Fact]
    public async Task Embedding_round_trips_through_the_vector_column_and_in_place_edits_are_saved()
    {
        using var host = pg.NewHost();
        // Values at the first and last index show that all 1536 entries survive the round trip.
        var stored = Vector((0, 0.25f), (1535, -1.5f));
        await WithDb(host, db =>
        {
            db.Insights.Add(new Insight { Id = Guid.NewGuid(), SituationPattern = "s", Recommendation = "r", CreatedAt = DateTime.UtcNow, Embedding = stored });
            return db.SaveChangesAsync();
        });
        await WithDb(host, async db =>
        {
            var insight = await db.Insights.SingleAsync();
            Assert.Equal(stored, insight.Embedding);
            // The array is changed in place with no new array assigned, so the save only writes if
            // the change is detected from the array's contents.
            insight.Embedding![7] = 3f;
            await db.SaveChangesAsync();
        });
        await WithDb(host, async db => Assert.Equal(3f, (await db.Insights.SingleAsync()).Embedding![7]));
    }

    [Fact]
    public async Task Semantic_search_in_sql_keeps_matches_above_the_threshold_up_to_the_limit_and_blends_lexical_ones()
    {
        using var host = pg.NewHost();
        Guid same = Guid.NewGuid(), near = Guid.NewGuid(), far = Guid.NewGuid(), episode = Guid.NewGuid();
        await WithDb(host, db =>
        {
            Insight New(Guid id, string situation, float[] embedding) => new()
            {
                Id = id, SituationPattern = situation, Recommendation = "r", CreatedAt = DateTime.UtcNow, Embedding = embedding
            };
            // Against the first-axis query, "same" points the same way at length 2, so its
            // similarity is 1. "near" is at 45 degrees, giving 1/√2 ≈ 0.7071. "far" is at right
            // angles, giving 0.
            db.Insights.AddRange(
                New(same, "deploy", Vector((0, 2f))),
                New(near, "deploy", Vector((0, 1f), (1, 1f))),
                New(far, "cache eviction", Vector((1, 1f))));
            foreach (var (id, embedding) in new[] { (episode, Vector((0, 1f))), (Guid.NewGuid(), Vector((1, 1f))) })
                db.Episodes.Add(new Episode
                {
                    Id = id, ClientSystemName = "sys", Situation = "s", DecisionChosenOption = "o", DecisionReasoning = "r",
                    Options = [], CreatedAt = DateTime.UtcNow, Embedding = embedding
                });
            return db.SaveChangesAsync();
        });

        var query = Vector((0, 1f));
        await WithDb(host, async db =>
        {
            // By the test's name, 0.5 is the threshold and the last argument the limit. Here
            // "same" (1) and "near" (0.7071) both pass, and the limit of 1 keeps only "same".
            var top = await db.FindSimilarInsightsAsync(query, "", db.Insights, 0.5f, 1f, 0f, false, 1);
            Assert.Equal(same, Assert.Single(top).Item.Id);
            Assert.Equal(1f, top[0].SemanticScore, 4);

            // With the text "cache eviction", "far" comes back on lexical score alone, with a
            // semantic score of 0, while "near" keeps its semantic score with a lexical score of
            // 0; the key order follows the returned order.
            var blended = (await db.FindSimilarInsightsAsync(query, "cache eviction", db.Insights, 0.5f, 0.6f, 0.3f, false, 10))
                .ToDictionary(r => r.Item.Id);
            Assert.Equal([same, near, far], blended.Keys);
            Assert.Equal(0.7071f, blended[near].SemanticScore, 3);
            Assert.Equal(0f, blended[near].LexicalScore);
            Assert.Equal(0f, blended[far].SemanticScore);
            Assert.True(blended[far].LexicalScore > 0f);

            // Of the two episodes, only the one on the first axis passes 0.5.
            var episodes = await db.FindSimilarEpisodesAsync(query, "", db.Episodes, 0.5f, 1f, 0f, false, 10);
            Assert.Equal(episode, Assert.Single(episodes).Item.Id);
            Assert.Equal(1f, episodes[0].SemanticScore, 4);
        });
    }

    [Fact]
    public async Task Queries_write_their_logs_with_json_fields_and_the_heat_map_counts_them()
    {
        using var host = pg.NewHost();
        // Swaps in FirstAxisEmbedding so the query "deploy" embeds onto the seeded rows' vector,
        // and the admin key authorises every request.
        using var factory = host.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddScoped<IEmbeddingClient, FirstAxisEmbedding>()));
        var client = factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", TestHost.AdminKey);
        using (var scope = factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<OghamDbContext>();
            var tag = new Tag { Id = Guid.NewGuid(), Value = "ops" };
            var insight = new Insight
            {
                Id = Guid.NewGuid(), SituationPattern = "deploy", Recommendation = "roll back", Status = InsightStatus.Validated,
                Confidence = 1f, RelevanceScore = 1f, CreatedAt = DateTime.UtcNow, Embedding = Vector((0, 1f)),
            };
            // One shared "ops" tag lets both the insight query and the episode query pass their
            // tag filter.
            insight.InsightTags.Add(new InsightTag { Tag = tag });
            var episode = new Episode
            {
                Id = Guid.NewGuid(), ClientSystemName = "sys", Situation = "deploy", DecisionChosenOption = "o", DecisionReasoning = "r",
                Options = [], CreatedAt = DateTime.UtcNow, Embedding = Vector((0, 1f)),
            };
            episode.EpisodeTags.Add(new EpisodeTag { Tag = tag });
            db.AddRange(insight, episode);
            await db.SaveChangesAsync();
        }

        // Both logs are read back through the list, the insight query's also through its detail.
        await client.PostAsJsonAsync("/api/v1/agent/query", new { situation = "deploy", filters = new { tags = new[] { "ops" }, status = new[] { "validated" } } });
        var episodeAnswer = await (await client.PostAsJsonAsync("/api/v1/agent/episodes/query", new { situation = "deploy", tags = new[] { "ops" } }))
            .Content.ReadFromJsonAsync<JsonElement>();
        var list = await client.GetFromJsonAsync<JsonElement>("/api/v1/admin/query-logs");
        // Both queries were logged, and the list shows the later episode query first.
        Assert.Equal(2, list.GetProperty("total").GetInt32());
        Assert.Equal(episodeAnswer.GetProperty("queryLogId").GetString(), list.GetProperty("items")[0].GetProperty("id").GetString());
        Assert.Equal(["semantic-episode", "semantic"], list.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("mode").GetString()));

        var insightLog = await client.GetFromJsonAsync<JsonElement>($"/api/v1/admin/query-logs/{list.GetProperty("items")[1].GetProperty("id").GetString()}");
        // The tag filter is stored as a JSON array, and the status filter, sent as "validated", is
        // stored as the enum name "Validated".
        Assert.Equal("[\"ops\"]", insightLog.GetProperty("filterTags").GetRawText());
        Assert.Equal("[\"Validated\"]", insightLog.GetProperty("filterStatus").GetRawText());
        Assert.Equal(1f, Assert.Single(insightLog.GetProperty("returnedInsights").EnumerateArray()).GetProperty("semanticSimilarity").GetSingle(), 4);

        var today = DateTime.UtcNow.Date;
        // A tag heat map from today to tomorrow yields one series, "ops", with one value per day:
        // both queries today and none tomorrow.
        var heatmap = await client.GetFromJsonAsync<JsonElement>($"/api/v1/admin/heatmap?dimension=tag&from={today:yyyy-MM-dd}&to={today.AddDays(1):yyyy-MM-dd}");
        var ops = Assert.Single(heatmap.GetProperty("series").EnumerateArray());
        Assert.Equal("[2,0]", ops.GetProperty("values").GetRawText());
    }
}
