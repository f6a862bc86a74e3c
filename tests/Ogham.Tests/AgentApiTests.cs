/*
 * Provides the fixture and JSON helpers that the API test classes share, then tests the agent
 * endpoints. ApiFixture starts one TestHost per test class and wraps the requests most tests begin
 * with: submitting an episode, creating an insight and linking the two. The episode and insight
 * helpers assert 201 before returning the new id. The agent tests submit episodes, record
 * outcomes, query insights and episodes, follow links and leave feedback, reading the results back
 * through both agent and admin endpoints. One test starts its own host, because it needs fair-use
 * settings the shared host does not have.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Ogham.Tests;

/// <summary>
/// One program shared by the tests of a class, with the admin client and the requests most tests
/// start from.
/// </summary>
public sealed class ApiFixture : IDisposable
{
    /// <summary>
    /// A single host serves every test of the class, so data written by one test is visible to the
    /// others.
    /// </summary>
    public TestHost Host { get; } = new();
    public HttpClient Admin { get; }

    /// <summary>
    /// Client() with no argument gives the client used as admin throughout the tests.
    /// </summary>
    public ApiFixture() => Admin = Host.Client();

    /// <summary>
    /// Parses any response body without checking its status, so callers assert the status
    /// themselves where it matters.
    /// </summary>
    public static async Task<JsonElement> Json(HttpResponseMessage response) =>
        await response.Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// Sends escalation type debate and two options, which the agent tests read back as a complete
    /// episode. Without a tag the domainTags array is sent empty. caller lets a token's client
    /// submit in place of admin, and client sets clientSystemName.
    /// </summary>
    public async Task<string> SubmitEpisodeAsync(string situation, string? tag = null, string client = "agent-tests",
        HttpClient? caller = null)
    {
        var response = await (caller ?? Admin).PostAsJsonAsync("/api/v1/agent/episodes", new
        {
            clientSystemName = client, situation, decisionChosenOption = "roll back", decisionReasoning = "safest",
            escalationType = "debate", domainTags = tag is null ? Array.Empty<string>() : [tag],
            options = new[] { new { description = "roll back" }, new { description = "push forward" } },
        });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await Json(response)).Str("episodeId")!;
    }

    /// <summary>
    /// Creates an insight with a fixed recommendation and no confidence; the category defaults to
    /// tactical.
    /// </summary>
    public async Task<string> CreateInsightAsync(string pattern, string tag, string category = "tactical")
    {
        var response = await Admin.PostAsJsonAsync("/api/v1/admin/insights", new
        {
            category, situationPattern = pattern, recommendation = "Roll back first", tags = new[] { tag }
        });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await Json(response)).Str("id")!;
    }

    /// <summary>
    /// Returns the raw response, so tests can check 400 and 404 as well as parse the linked,
    /// skipped and notFound counts. With no episode ids the body carries an empty array.
    /// </summary>
    public Task<HttpResponseMessage> LinkAsync(string insight, params string[] episodes) =>
        Admin.PostAsJsonAsync($"/api/v1/admin/insights/{insight}/episodes", new { episodeIds = episodes });

    public void Dispose() => Host.Dispose();
}

public static class JsonReading
{
    /// <summary>
    /// GetProperty throws when the property is absent, so a missing field fails the test. Str
    /// returns null for a JSON null, which lets optional fields such as lastUsedAt be checked.
    /// </summary>
    public static string? Str(this JsonElement e, string name) => e.GetProperty(name).GetString();
    public static int Int(this JsonElement e, string name) => e.GetProperty(name).GetInt32();
}

public class AgentApiTests(ApiFixture fx) : IClassFixture<ApiFixture>
{
    private HttpClient Admin => fx.Admin;

    private static Task<JsonElement> Json(HttpResponseMessage response) => ApiFixture.Json(response);

    [Fact]
    public async Task Submitted_episodes_are_read_back_with_their_quality_and_need_a_situation()
    {
        var complete = await fx.SubmitEpisodeAsync("Schema migration failed during release", "release");
        // Without tags, options or an escalation type the episode is still stored, but it is
        // marked incomplete.
        var incomplete = await Admin.PostAsJsonAsync("/api/v1/agent/episodes", new
        {
            clientSystemName = "agent-tests", situation = "No tags here", decisionChosenOption = "o", decisionReasoning = "r"
        });
        Assert.Equal("incomplete", (await Json(incomplete)).Str("quality"));

        var episode = await Json(await Admin.GetAsync($"/api/v1/agent/episodes/{complete}"));
        Assert.Equal("complete", episode.Str("quality"));
        Assert.Equal("debate", episode.Str("escalationType"));
        Assert.Equal("release", episode.GetProperty("tags")[0].GetString());
        Assert.Equal(2, episode.GetProperty("options").GetArrayLength());
        // An unknown episode id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.GetAsync($"/api/v1/agent/episodes/{Guid.NewGuid()}")).StatusCode);
        // A situation of only whitespace is refused with this exact message.
        var refused = await Admin.PostAsJsonAsync("/api/v1/agent/episodes", new
        {
            clientSystemName = "agent-tests", situation = " ", decisionChosenOption = "o", decisionReasoning = "r"
        });
        Assert.Equal("Situation is required.", (await Json(refused)).Str("error"));
    }

    [Fact]
    public async Task Outcome_is_recorded_on_the_episode()
    {
        var id = await fx.SubmitEpisodeAsync("Cache warmed before traffic peak", "cache");
        // Outcome metrics are a string-valued map. The call answers 204 with no body, and the
        // stored values come back when the episode is read.
        var response = await Admin.PatchAsJsonAsync($"/api/v1/agent/episodes/{id}/outcome", new
        {
            outcomeResult = "partial", outcomeDescription = "half the nodes", outcomeMetrics = new { latency_ms = "40" }
        });
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);

        var episode = await Json(await Admin.GetAsync($"/api/v1/agent/episodes/{id}"));
        Assert.Equal("partial", episode.Str("outcomeResult"));
        Assert.Equal("40", episode.GetProperty("outcomeMetrics").GetProperty("latency_ms").GetString());
        // Recording an outcome for an unknown episode gives 404.
        var unknown = await Admin.PatchAsJsonAsync($"/api/v1/agent/episodes/{Guid.NewGuid()}/outcome", new { outcomeResult = "success" });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task Query_ranks_insights_reminds_pending_outcomes_and_logs_itself()
    {
        // Both insights carry the builds tag. The one whose pattern shares more words with the
        // query is expected first, and the strategic one second.
        var best = await fx.CreateInsightAsync("Disk full on the build agent", "builds");
        var other = await fx.CreateInsightAsync("Build agent slow after update", "builds", "strategic");
        // Pending outcomes are those of the caller's identity, "admin" for an admin key.
        var pending = await fx.SubmitEpisodeAsync("Awaiting outcome", client: "admin");

        // Filtering by tag and validated status returns both insights and lists the admin's
        // episode that has no outcome yet. fairUse is null because no limit applied.
        var response = await Admin.PostAsJsonAsync("/api/v1/agent/query", new
        {
            situation = "disk full on build agent", filters = new { tags = new[] { "builds" }, status = new[] { "validated" } }
        });
        var body = await Json(response);
        var insights = body.GetProperty("insights").EnumerateArray().Select(i => i.Str("insightId")).ToList();
        Assert.Equal(new[] { best, other }, insights);
        Assert.Contains(body.GetProperty("pendingOutcomes").EnumerateArray(), p => p.Str("episodeId") == pending);
        Assert.Equal(JsonValueKind.Null, body.GetProperty("fairUse").ValueKind);

        // The log entry records how many insights the query returned: 2.
        var log = await Admin.GetAsync($"/api/v1/admin/query-logs/{body.Str("queryLogId")}");
        Assert.Equal(2, (await Json(log)).Int("returnedCount"));

        // An empty situation is refused with 400.
        var empty = await Admin.PostAsJsonAsync("/api/v1/agent/query", new { situation = "" });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
    }

    [Fact]
    public async Task Query_is_reduced_by_fair_use_for_a_low_contributor_past_the_grace_period()
    {
        // Starts a separate host with fair use on, a grace period of one query and a contributor
        // threshold of 0.9. The query-only token created below, having contributed nothing, falls
        // under that threshold, as its second query shows.
        using var host = new TestHost(("Ogham:FairUse:Enabled", "true"), ("Ogham:FairUse:GracePeriodQueries", "1"),
            ("Ogham:FairUse:ContributorThreshold", "0.9"));
        var admin = host.Client();
        // Both insights match the later query, so a limit shows up as a drop from two results to
        // one.
        foreach (var pattern in new[] { "Queue backlog grows at night", "Queue consumers crash at night" })
            await admin.PostAsJsonAsync("/api/v1/admin/insights", new { category = "operational", situationPattern = pattern, recommendation = "Scale consumers", tags = new[] { "queue" } });
        // CreatePatAsync returns the key of a token with the given scopes; this one may only
        // query.
        var agent = host.Client(await host.CreatePatAsync("insights:query"));
        var exemptKey = await Json(await admin.PostAsJsonAsync("/api/v1/admin/pats",
            new { name = "exempt", scopes = new[] { "insights:query" }, fairUseApplies = false }));
        var exempt = host.Client(exemptKey.Str("key"));

        async Task<JsonElement> Query(HttpClient c) => await Json(await c.PostAsJsonAsync("/api/v1/agent/query",
            new { situation = "queue at night", minEffectiveScore = 0.1 }));
        // The first query is within the grace period and gets both insights. The second is past it
        // and is cut to one, with fairUse.limited true.
        Assert.Equal(2, (await Query(agent)).GetProperty("insights").GetArrayLength());
        var limited = await Query(agent);
        Assert.Single(limited.GetProperty("insights").EnumerateArray());
        Assert.True(limited.GetProperty("fairUse").GetProperty("limited").GetBoolean());
        // The exempt token's first query uses up its grace. Its second is past the grace period
        // and still carries no fairUse block.
        await Query(exempt);
        Assert.Equal(JsonValueKind.Null, (await Query(exempt)).GetProperty("fairUse").ValueKind);
    }

    [Fact]
    public async Task Episode_query_ranks_matching_episodes_within_the_tags()
    {
        // The second episode shares fewer words with the query, so it ranks below the first, whose
        // relevance is normalized to 1.
        var first = await fx.SubmitEpisodeAsync("Certificate expired on the gateway", "tls");
        var second = await fx.SubmitEpisodeAsync("Certificate chain incomplete on the gateway", "tls");
        var body = await Json(await Admin.PostAsJsonAsync("/api/v1/agent/episodes/query", new
        {
            situation = "certificate expired gateway", tags = new[] { "tls" }
        }));
        var episodes = body.GetProperty("episodes");
        Assert.Equal(new[] { first, second }, episodes.EnumerateArray().Select(e => e.Str("episodeId")));
        Assert.Equal(1f, episodes[0].GetProperty("normalizedRelevance").GetSingle());
        // Episode queries are logged too, so the response carries a query log id.
        Assert.NotEqual(JsonValueKind.Null, body.GetProperty("queryLogId").ValueKind);
        var empty = await Admin.PostAsJsonAsync("/api/v1/agent/episodes/query", new { situation = "" });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
    }

    [Fact]
    public async Task Related_items_and_source_episodes_follow_the_links()
    {
        var e1 = await fx.SubmitEpisodeAsync("DNS lookups time out", "dns");
        var e2 = await fx.SubmitEpisodeAsync("DNS cache poisoned", "dns");
        var insight = await fx.CreateInsightAsync("DNS failures", "dns");
        await fx.LinkAsync(insight, e1, e2);

        // Source episodes are those linked to the insight. Their order is not fixed, so both sides
        // are sorted before comparing. An unknown insight gives an empty array rather than 404.
        var sources = await Json(await Admin.GetAsync($"/api/v1/agent/insights/{insight}/episodes"));
        Assert.Equal(new[] { e1, e2 }.Order(), sources.EnumerateArray().Select(e => e.Str("id")).Order());
        var none = await Json(await Admin.GetAsync($"/api/v1/agent/insights/{Guid.NewGuid()}/episodes"));
        Assert.Equal(0, none.GetArrayLength());

        // Returns the ids of the items related to id, where type names what kind of item id is.
        async Task<List<string?>> Related(string id, string type) =>
            (await Json(await Admin.GetAsync($"/api/v1/agent/related?id={id}&type={type}")))
                .GetProperty("related").EnumerateArray().Select(r => r.Str("id")).ToList();
        // An insight relates to its 2 linked episodes, and an episode to its insight, with the
        // type name matched regardless of case. A tag relates to all 3 items that carry it.
        Assert.Equal(2, (await Related(insight, "insight")).Count);
        Assert.Equal(new[] { insight }, await Related(e1, "Episode"));
        Assert.Equal(3, (await Related("dns", "tag")).Count);
        // An unknown type is refused with 400.
        var bad = await Admin.GetAsync($"/api/v1/agent/related?id={insight}&type=planet");
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public async Task Feedback_is_stored_in_the_audit_log()
    {
        var insight = await fx.CreateInsightAsync("Feedback target", "feedback");
        // Each rating answers 204 and adds one feedbackreceived entry to the insight's audit log,
        // so two ratings give two entries.
        foreach (var rating in new[] { "helpful", "not_relevant" })
        {
            var response = await Admin.PostAsJsonAsync($"/api/v1/agent/insights/{insight}/feedback", new { rating, comment = "c" });
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        }
        var detail = await Json(await Admin.GetAsync($"/api/v1/admin/insights/{insight}"));
        Assert.Equal(2, detail.GetProperty("auditLog").EnumerateArray().Count(a => a.Str("action") == "feedbackreceived"));
        // Feedback on an unknown insight gives 404.
        var unknown = await Admin.PostAsJsonAsync($"/api/v1/agent/insights/{Guid.NewGuid()}/feedback", new { rating = "helpful" });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }
}
