/*
 * Runs the full API host against a separately started stub server that answers LLM, embedding and
 * update-manifest requests, so distillation, reindexing, translated querying and the update check
 * go through real HTTP. One fixture process is shared by all tests in the class; each test builds
 * its own host, whose configuration points every outbound client at the stub. The background
 * worker runs every second, so tests poll the API until distillation shows up rather than calling
 * the worker. The manifest served for update checks is a temp file the tests rewrite between
 * checks.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Ogham.Api.Services;

namespace Ogham.Tests;

/// <summary>
/// Starts the stand-in LLM, embedding and manifest server (stubs/OghamStandIn) on a free loopback port.
/// </summary>
public sealed class StandInFixture : IDisposable
{
    private readonly Process _process;
    public string Url { get; }
    public string ManifestPath { get; } = Path.Combine(Path.GetTempPath(), $"ogham-manifest-{Guid.NewGuid():N}.json");

    public StandInFixture()
    {
        // Binding to port 0 makes the OS pick a free port, which is read and released for the stub
        // to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        // Set for the whole test process, so every host created later sees the stub's URL in this
        // variable.
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", Url);

        // AppContext.BaseDirectory ends with a separator; trimming it keeps DirectoryInfo's Name
        // the last folder.
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        // Five parents up from tests/Ogham.Tests/bin/<configuration>/<framework> is the repository
        // root.
        var root = bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        // The stub is looked up under the same configuration and framework folder names as this
        // test build.
        var dll = Path.Combine(root, "stubs", "OghamStandIn", "bin", bin.Parent.Name, bin.Name, "OghamStandIn.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--port", port.ToString(), "--manifest", ManifestPath])
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        // Output is read asynchronously and discarded so the child never blocks on a full pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        using var http = new HttpClient();
        // Polls up to 100 times, 100 ms apart; any HTTP response, whatever its status, counts as
        // started.
        for (var i = 0; i < 100; i++)
        {
            try { http.GetAsync(Url + "/latest.json").GetAwaiter().GetResult(); return; }
            catch (HttpRequestException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("The stand-in server did not start.");
    }

    /// <summary>A host whose LLM and embedding clients talk to the stand-in.</summary>
    public TestHost Host(string provider = "openai", string protectionMinutes = "0") => new(
        ("Ogham:Llm:Enabled", "true"), ("Ogham:Llm:Provider", provider), ("Ogham:Llm:ApiKey", "k"),
        ("Ogham:Llm:Model", "m"), ("Ogham:Llm:BaseUrl", Url + "/v1"), ("Ogham:Llm:EmbeddingApiKey", "k"),
        ("Ogham:Llm:EmbeddingModel", "e"), ("Ogham:Llm:EmbeddingBaseUrl", Url + "/v1"),
        ("Ogham:Distillation:ProtectionWindowMinutes", protectionMinutes), ("Ogham:Distillation:WorkerIntervalSeconds", "1"),
        ("Ogham:Updates:Enabled", "true"), ("Ogham:Updates:ManifestUrl", Url + "/latest.json"),
        ("Ogham:Updates:StartupDelaySeconds", "3600"));

    public void Dispose()
    {
        // Kills the whole process tree, not only the dotnet launcher.
        _process.Kill(true);
        File.Delete(ManifestPath);
    }
}

/// <summary>
/// IClassFixture starts one stub process for all tests in this class and disposes it after the last
/// one.
/// </summary>
public class StandInTests(StandInFixture stub) : IClassFixture<StandInFixture>
{
    private static async Task<string> SubmitAsync(HttpClient client, string situation, params string[] tags)
    {
        // Leaving out the tags makes the episode incomplete.
        var response = await client.PostAsJsonAsync("/api/v1/agent/episodes", new
        {
            clientSystemName = "agent", situation, decisionChosenOption = "Retry with exponential backoff",
            decisionReasoning = "Transient pool exhaustion clears within seconds", domainTags = tags
        });
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("episodeId").GetString()!;
    }

    private static async Task<JsonElement> WaitForAsync(HttpClient client, string url, Func<JsonElement, bool> done)
    {
        // Polls for about 15 seconds, 100 ms apart, before giving up with the URL in the timeout.
        for (var i = 0; i < 150; i++)
        {
            var body = await client.GetFromJsonAsync<JsonElement>(url);
            if (done(body)) return body;
            await Task.Delay(100);
        }
        throw new TimeoutException(url);
    }

    [Fact]
    public async Task Complete_episode_is_distilled_into_a_proposed_insight_and_a_second_confirms_it()
    {
        // The anthropic provider is chosen here while the other tests use the default openai one.
        using var host = stub.Host(provider: "anthropic");
        var client = host.Client();
        var first = await SubmitAsync(client, "Database connection timeout in nightly import job", "database");
        var insights = await WaitForAsync(client, "/api/v1/admin/insights", b => b.GetArrayLength() == 1);
        var insight = insights[0];
        Assert.Equal("proposed", insight.GetProperty("status").GetString());
        Assert.Equal("Database connection timeout in nightly import job", insight.GetProperty("situationPattern").GetString());
        var id = insight.GetProperty("id").GetString();

        // With no tags this episode is incomplete, so it must not become a source of the insight.
        var incomplete = await SubmitAsync(client, "Database connection timeout in nightly import job");
        await SubmitAsync(client, "Database connection timeout in nightly import job again", "database");
        var detail = await WaitForAsync(client, $"/api/v1/admin/insights/{id}", b => b.GetProperty("sourceEpisodeCount").GetInt32() == 2);
        // The second complete episode merges into the same insight, taking its confidence to 0.35.
        Assert.Equal(0.35f, detail.GetProperty("confidence").GetSingle(), 3);
        // Still one insight: the repeat did not create a second.
        Assert.Equal(1, (await client.GetFromJsonAsync<JsonElement>("/api/v1/admin/insights")).GetArrayLength());

        var sources = await client.GetFromJsonAsync<JsonElement>($"/api/v1/agent/insights/{id}/episodes");
        Assert.DoesNotContain(sources.EnumerateArray(), e => e.GetProperty("id").GetString() == incomplete);
        Assert.Contains(sources.EnumerateArray(), e => e.GetProperty("id").GetString() == first);
    }

    [Fact]
    public async Task Reindex_fills_missing_embeddings()
    {
        // A 600-minute protection window, unlike the 0 used where distillation is awaited, keeps
        // the worker away from the fresh episode.
        using var host = stub.Host(protectionMinutes: "600");
        var client = host.Client();
        await SubmitAsync(client, "Queue backlog grows during peak", "queue");
        var first = await (await client.PostAsync("/api/v1/admin/reindex", null)).Content.ReadFromJsonAsync<JsonElement>();
        // The first reindex embeds the one episode lacking a vector; the second finds none left.
        Assert.Equal(1, first.GetProperty("episodes").GetInt32());
        var second = await (await client.PostAsync("/api/v1/admin/reindex", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(0, second.GetProperty("episodes").GetInt32());
    }

    [Fact]
    public async Task German_query_is_normalised_before_embedding_and_finds_the_English_insight()
    {
        using var host = stub.Host();
        var client = host.Client();
        await client.PostAsJsonAsync("/api/v1/admin/insights", new
        {
            category = "operational", situationPattern = "retry the database connection on timeout",
            recommendation = "Use exponential backoff", confidence = 0.9, tags = new[] { "database" }
        });
        // Gives the insight created through the admin API its embedding before the query.
        await client.PostAsync("/api/v1/admin/reindex", null);
        var r = await client.PostAsJsonAsync("/api/v1/agent/query", new
        {
            situation = "Wie soll ich die Verbindung zur Datenbank bei Zeitüberschreitung wiederholen?", minEffectiveScore = 0
        });
        var insights = (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("insights");
        Assert.Equal("retry the database connection on timeout", insights[0].GetProperty("situationPattern").GetString());
        // A match above 0.3 shows the query was embedded as English, matching the English pattern.
        Assert.True(insights[0].GetProperty("matchRelevanceScore").GetSingle() > 0.3f);
    }

    [Fact]
    public async Task Update_check_sees_a_newer_version_and_not_an_equal_one()
    {
        using var host = stub.Host();
        var updates = host.Services.GetRequiredService<UpdateService>();
        // A manifest carrying the running version itself must not count as an update.
        await File.WriteAllTextAsync(stub.ManifestPath, JsonSerializer.Serialize(new { version = updates.CurrentVersion }));
        await updates.CheckAsync();
        Assert.False(updates.UpdateAvailable);
        // A manifest version above the running one is reported as available and recorded as the
        // latest.
        await File.WriteAllTextAsync(stub.ManifestPath, """{"version":"999.0.0","downloadUrl":"http://127.0.0.1/dl"}""");
        await updates.CheckAsync();
        Assert.True(updates.UpdateAvailable);
        Assert.Equal("999.0.0", updates.LatestVersion);
    }
}
