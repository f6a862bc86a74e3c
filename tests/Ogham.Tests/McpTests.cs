/*
 * Tests the MCP tools end to end over the program's /mcp endpoint, plus one run of the program as
 * a stdio server. All tests in McpTests share one TestHost and admin client through McpFixture, so
 * data accumulates across tests and counts are checked with ">=". CallAs turns an anonymous object
 * into tool arguments and parses the first text block of the result as JSON. Tool failures arrive
 * as an "error" property in that JSON rather than as exceptions.
 */
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace Ogham.Tests;

/// <summary>
/// Created once for McpTests through IClassFixture; xUnit calls InitializeAsync before the first
/// test and DisposeAsync after the last.
/// </summary>
public sealed class McpFixture : IAsyncLifetime
{
    public TestHost Host { get; } = new();
    /// <summary>
    /// Stays null until InitializeAsync connects with the admin key.
    /// </summary>
    public McpClient Admin { get; private set; } = null!;

    public async Task InitializeAsync() => Admin = await ConnectAsync(TestHost.AdminKey);

    /// <summary>
    /// Opens an MCP session over streamable HTTP against the host's /mcp path with the given key.
    /// The scope test expects a null key to make this call throw.
    /// </summary>
    public async Task<McpClient> ConnectAsync(string? key)
    {
        var http = Host.Client(key);
        var transport = new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(http.BaseAddress!, "/mcp"),
            TransportMode = HttpTransportMode.StreamableHttp,
        }, http, null, true);
        return await McpClient.CreateAsync(transport);
    }

    public async Task DisposeAsync()
    {
        // The admin session is closed before the host it talks to is disposed.
        await Admin.DisposeAsync();
        Host.Dispose();
    }
}

public class McpTests(McpFixture fx) : IClassFixture<McpFixture>
{
    private Task<JsonElement> Call(string tool, object? args = null) => CallAs(fx.Admin, tool, args);

    /// <summary>
    /// Round-tripping the args through JSON makes each property name an argument name. The values
    /// end up as JsonElement, which also works for nested or numeric args.
    /// </summary>
    internal static async Task<JsonElement> CallAs(McpClient client, string tool, object? args = null)
    {
        var dict = args is null ? new Dictionary<string, object?>()
            : JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(args))!;
        var result = await client.CallToolAsync(tool, dict);
        // Clone detaches the root element from its JsonDocument so the caller can keep it on its
        // own.
        return JsonDocument.Parse(((TextContentBlock)result.Content[0]).Text).RootElement.Clone();
    }

    /// <summary>
    /// Supplies every field including domainTags, which the quality test shows is needed for a
    /// "complete" episode.
    /// </summary>
    private async Task<string> SubmitEpisodeAsync(string situation = "Database connection timeout in nightly import")
    {
        var r = await Call("submit_episode", new
        {
            clientSystemName = "mcp-sys", situation, decisionChosenOption = "retry with backoff",
            decisionReasoning = "transient errors", escalationType = "autonomous", domainTags = "db,retry"
        });
        return r.GetProperty("episodeId").GetString()!;
    }

    /// <summary>
    /// The listing test expects insights made this way to appear under status "validated".
    /// </summary>
    private async Task<string> CreateInsightAsync(string pattern = "Database timeouts in batch jobs")
    {
        var r = await Call("create_insight", new
        {
            category = "operational", situationPattern = pattern, recommendation = "Retry with backoff", tags = "db"
        });
        return r.GetProperty("insightId").GetString()!;
    }

    [Fact]
    public async Task Both_surfaces_list_each_tool_once_and_admin_alone_serves_its_get_episode()
    {
        // With both agent and admin tools on, 19 tools are listed.
        Assert.Equal(19, (await fx.Admin.ListToolsAsync()).Count);
        var id = await SubmitEpisodeAsync();
        Assert.True((await Call("get_episode", new { episodeId = id })).TryGetProperty("decisionChosenOption", out _));

        // With the agent MCP tools switched off, the list drops to 12, and get_episode still
        // answers with the admin version, here reporting "not found" for an unknown id.
        using var adminOnly = new TestHost(("Ogham:Host:AgentMcp", "false"));
        var http = adminOnly.Client();
        await using var client = await McpClient.CreateAsync(new HttpClientTransport(
            new HttpClientTransportOptions { Endpoint = new Uri(http.BaseAddress!, "/mcp") }, http, null, true));
        Assert.Equal(12, (await client.ListToolsAsync()).Count);
        var r = await CallAs(client, "get_episode", new { episodeId = Guid.NewGuid().ToString() });
        Assert.Contains("not found", r.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Stdio_server_started_with_the_help_page_arguments_answers()
    {
        // A unique temporary SQLite file per run, deleted at the end.
        var db = Path.Combine(Path.GetTempPath(), $"ogham-stdio-{Guid.NewGuid():N}.db");
        // Starts the built program through dotnet with configuration switches that leave only the
        // MCP tools on stdio, backed by SQLite, with LLM and updates off.
        var transport = new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = "dotnet",
            Arguments =
            [
                typeof(Program).Assembly.Location,
                "--Ogham:Host:AgentApi=false", "--Ogham:Host:AdminApi=false", "--Ogham:Host:UI=false",
                "--Ogham:Host:AgentMcp=true", "--Ogham:Host:AdminMcp=true", "--Ogham:Mcp:Transport=stdio",
                "--Ogham:Database:Provider=sqlite", $"--Ogham:Database:ConnectionString=DataSource={db}",
                "--Ogham:Auth:AdminKey1=stdio-key", "--Ogham:Llm:Enabled=false", "--Ogham:Updates:Enabled=false",
            ],
        });
        // The client is disposed at the end of this block, before the database file it used is
        // deleted.
        await using (var client = await McpClient.CreateAsync(transport))
        {
            var r = await CallAs(client, "submit_episode", new
            {
                clientSystemName = "stdio", situation = "s", decisionChosenOption = "o", decisionReasoning = "r", escalationType = "human", domainTags = "t"
            });
            Assert.Equal("complete", r.GetProperty("quality").GetString());
        }
        File.Delete(db);
    }

    [Fact]
    public async Task Submit_episode_reports_quality_and_rejects_unknown_escalation()
    {
        // Without domainTags the episode is stored but rated "incomplete"; an unknown escalation
        // type is refused with an error naming it.
        var r = await Call("submit_episode", new
        {
            clientSystemName = "mcp-sys", situation = "s", decisionChosenOption = "o", decisionReasoning = "r", escalationType = "autonomous"
        });
        Assert.Equal("incomplete", r.GetProperty("quality").GetString());
        var bad = await Call("submit_episode", new
        {
            clientSystemName = "mcp-sys", situation = "s", decisionChosenOption = "o", decisionReasoning = "r", escalationType = "panic"
        });
        Assert.Contains("panic", bad.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Get_episode_answers_with_the_agent_tool()
    {
        var id = await SubmitEpisodeAsync();
        var r = await Call("get_episode", new { episodeId = id });
        Assert.Equal("Database connection timeout in nightly import", r.GetProperty("situation").GetString());
        // An id that is not a GUID gives an error rather than an exception.
        Assert.True((await Call("get_episode", new { episodeId = "nope" })).TryGetProperty("error", out _));
    }

    [Fact]
    public async Task Update_outcome_sets_the_result()
    {
        var id = await SubmitEpisodeAsync();
        await Call("update_outcome", new { episodeId = id, outcomeResult = "partial" });
        var r = await Call("get_episode", new { episodeId = id });
        Assert.Equal("partial", r.GetProperty("outcomeResult").GetString());
        // An unknown outcome value is refused.
        Assert.True((await Call("update_outcome", new { episodeId = id, outcomeResult = "maybe" })).TryGetProperty("error", out _));
    }

    [Fact]
    public async Task Query_returns_validated_insights_and_a_log_id()
    {
        await CreateInsightAsync("Flaky network calls in payment service");
        var r = await Call("query", new { situation = "payment service network calls are flaky", clientSystemName = "mcp-sys" });
        Assert.Contains(r.GetProperty("insights").EnumerateArray(), i => i.GetProperty("situationPattern").GetString() == "Flaky network calls in payment service");
        // Every query writes a log, and its id is returned.
        Assert.NotEqual(JsonValueKind.Null, r.GetProperty("queryLogId").ValueKind);
    }

    [Fact]
    public async Task Query_episodes_ranks_matching_episodes()
    {
        await SubmitEpisodeAsync("Cache invalidation storm after deploy");
        var r = await Call("query_episodes", new { situation = "cache invalidation storm" });
        Assert.Equal("Cache invalidation storm after deploy", r.GetProperty("episodes")[0].GetProperty("situation").GetString());
    }

    [Fact]
    public async Task Insight_episodes_and_related_follow_links()
    {
        var episode = await SubmitEpisodeAsync();
        var insight = await CreateInsightAsync();
        // episodeIds is a comma-separated list, and each id is counted separately. Here one id is
        // linked, the random one is not found, and linking the same episode again counts as
        // skipped.
        var link = await Call("link_episodes_to_insight", new { insightId = insight, episodeIds = $"{episode},{Guid.NewGuid()}" });
        Assert.Equal(1, link.GetProperty("linked").GetInt32());
        Assert.Equal(1, link.GetProperty("notFound").GetInt32());
        var again = await Call("link_episodes_to_insight", new { insightId = insight, episodeIds = episode });
        Assert.Equal(1, again.GetProperty("skipped").GetInt32());

        var sources = await Call("get_insight_episodes", new { insightId = insight });
        Assert.Equal(episode, sources[0].GetProperty("id").GetString());
        // After linking, the episode appears among the insight's neighbours; an unknown type gives
        // an error.
        var related = await Call("get_related", new { id = insight, type = "insight" });
        Assert.Contains(related.GetProperty("neighbours").EnumerateArray(), r => r.GetProperty("id").GetString() == episode);
        Assert.True((await Call("get_related", new { id = insight, type = "planet" })).TryGetProperty("error", out _));
    }

    [Fact]
    public async Task Feedback_is_accepted_and_unknown_rating_refused()
    {
        var insight = await CreateInsightAsync();
        var ok = await Call("submit_feedback", new { insightId = insight, rating = "not_relevant" });
        Assert.False(ok.TryGetProperty("error", out _));
        Assert.True((await Call("submit_feedback", new { insightId = insight, rating = "meh" })).TryGetProperty("error", out _));
    }

    [Fact]
    public async Task List_episodes_pages_with_a_total()
    {
        await SubmitEpisodeAsync();
        await SubmitEpisodeAsync();
        // pageSize 1 returns one item while totalCount counts all episodes, including those left
        // by other tests.
        var r = await Call("list_episodes", new { pageSize = 1 });
        Assert.True(r.GetProperty("totalCount").GetInt32() >= 2);
        Assert.Equal(1, r.GetProperty("items").GetArrayLength());
    }

    [Fact]
    public async Task List_and_get_insights()
    {
        var id = await CreateInsightAsync("Listing insight one");
        await CreateInsightAsync("Listing insight two");
        var list = await Call("list_insights", new { status = "validated" });
        Assert.True(list.GetProperty("insights").GetArrayLength() >= 2);
        var one = await Call("get_insight", new { insightId = id });
        Assert.Equal("Listing insight one", one.GetProperty("situationPattern").GetString());
        Assert.True((await Call("get_insight", new { insightId = Guid.NewGuid().ToString() })).TryGetProperty("error", out _));
    }

    [Fact]
    public async Task Create_insight_refuses_unknown_category()
    {
        var r = await Call("create_insight", new { category = "cosmic", situationPattern = "p", recommendation = "r" });
        Assert.True(r.TryGetProperty("error", out _));
    }

    [Fact]
    public async Task Validate_with_correction_and_invalidate()
    {
        var id = await CreateInsightAsync();
        await Call("validate_insight", new { insightId = id, correctedRecommendation = "Retry twice" });
        Assert.Equal("Retry twice", (await Call("get_insight", new { insightId = id })).GetProperty("recommendation").GetString());
        var i = await Call("invalidate_insight", new { insightId = id, comment = "wrong" });
        Assert.Equal("invalidated", i.GetProperty("status").GetString());
        Assert.True((await Call("invalidate_insight", new { insightId = "x" })).TryGetProperty("error", out _));
    }

    [Fact]
    public async Task Stats_export_import_and_reindex()
    {
        await SubmitEpisodeAsync();
        var stats = await Call("get_stats");
        Assert.True(stats.GetProperty("totalEpisodes").GetInt32() >= 1);
        // With insights=false the export has no insights property at all. The exported episodes
        // are then fed back to import, which reports the same count.
        var export = await Call("export", new { insights = false });
        Assert.False(export.TryGetProperty("insights", out _));
        var episodes = export.GetProperty("episodes").GetRawText();
        var imported = await Call("import", new { episodesJson = episodes });
        Assert.Equal(export.GetProperty("episodes").GetArrayLength(), imported.GetProperty("imported").GetProperty("episodes").GetInt32());
        Assert.True((await Call("import", new { insightsJson = "not json" })).TryGetProperty("error", out _));
        // On this host reindexing answers with an error.
        Assert.True((await Call("reindex_embeddings")).TryGetProperty("error", out _));
    }

    [Fact]
    public async Task Scope_guard_answers_no_key_missing_scope_and_admin()
    {
        // Without a key the session cannot even be opened.
        await Assert.ThrowsAnyAsync<Exception>(() => fx.ConnectAsync(null));
        var pat = await fx.Host.CreatePatAsync("episodes:read");
        await using var reader = await fx.ConnectAsync(pat);
        // A token with only episodes:read is refused submit_episode with an error naming the
        // missing scope, but may still list episodes.
        var denied = await CallAs(reader, "submit_episode", new
        {
            clientSystemName = "x", situation = "s", decisionChosenOption = "o", decisionReasoning = "r", escalationType = "autonomous"
        });
        Assert.Contains("episodes:write", denied.GetProperty("error").GetString());
        Assert.True((await CallAs(reader, "list_episodes")).TryGetProperty("items", out _));
    }
}
