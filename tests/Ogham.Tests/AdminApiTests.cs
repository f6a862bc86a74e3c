/*
 * Drives the admin REST endpoints end to end through the shared fixture host, mostly with its
 * admin client. Each test seeds its own episodes and insights through the fixture helpers under a
 * tag no other test in the class uses. It then reads them back through the list, detail, link,
 * audit, token, contributor, query-log, heat-map, export and import endpoints. The host and its
 * data last for the whole class, so filtering by that tag keeps totals exact. Counts over
 * unfiltered data are checked only as lower bounds.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Ogham.Tests;

public class AdminApiTests(ApiFixture fx) : IClassFixture<ApiFixture>
{
    private HttpClient Admin => fx.Admin;

    private static Task<JsonElement> Json(HttpResponseMessage response) => ApiFixture.Json(response);

    /// <summary>
    /// Returns the parsed array together with the X-Total-Count header, which counts all matches
    /// rather than the page. int.Parse and Single throw when the header is missing or repeated, so
    /// a list endpoint without it fails the test at this call.
    /// </summary>
    private async Task<(JsonElement Body, int Total)> ListAsync(string url)
    {
        var response = await Admin.GetAsync(url);
        return (await Json(response), int.Parse(response.Headers.GetValues("X-Total-Count").Single()));
    }

    /// <summary>
    /// Posts an agent query narrowed to one tag, so the query-log and heat-map entries it leaves
    /// can be found again by that tag.
    /// </summary>
    private async Task<JsonElement> QueryAsync(string situation, string tag) =>
        await Json(await Admin.PostAsJsonAsync("/api/v1/agent/query", new { situation, filters = new { tags = new[] { tag } } }));

    [Fact]
    public async Task Episodes_are_listed_with_filters_and_a_total_and_read_one_by_one()
    {
        // Two episodes share the replica tag but differ in escalation type: the fixture submits a
        // debate episode and the inline request a human one, which lets the escalation filter
        // below tell them apart.
        var debate = await fx.SubmitEpisodeAsync("Replica lag during backup", "replica");
        await Admin.PostAsJsonAsync("/api/v1/agent/episodes", new
        {
            clientSystemName = "admin-tests", situation = "Replica promoted by hand", decisionChosenOption = "promote",
            decisionReasoning = "primary lost", escalationType = "human", domainTags = new[] { "replica" }
        });

        // The insight is linked only to the debate episode, so the link can be checked on both
        // that episode's detail and its list entry.
        var insight = await fx.CreateInsightAsync("Replica lag", "replica");
        await fx.LinkAsync(insight, debate);

        // With pageSize=1 the page holds one item, while the total still counts both replica
        // episodes: 2.
        var (page, total) = await ListAsync("/api/v1/admin/episodes?tags=replica&pageSize=1");
        Assert.Equal(2, total);
        Assert.Equal(1, page.GetArrayLength());
        // Adding escalationType=human and quality=complete leaves only the hand-promoted episode,
        // so the total drops to 1.
        var (human, humanTotal) = await ListAsync("/api/v1/admin/episodes?tags=replica&escalationType=human&quality=complete");
        Assert.Equal(1, humanTotal);
        Assert.Equal("Replica promoted by hand", human[0].Str("situation"));

        var one = await Json(await Admin.GetAsync($"/api/v1/admin/episodes/{debate}"));
        Assert.Equal("debate", one.Str("escalationType"));
        Assert.Equal(insight, one.GetProperty("insightIds")[0].GetString());
        var (replica, _) = await ListAsync("/api/v1/admin/episodes?tags=replica&escalationType=debate");
        Assert.Equal(insight, replica[0].GetProperty("insightIds")[0].GetString());
        // An id that was never stored gives 404 rather than an empty body.
        var unknown = await Admin.GetAsync($"/api/v1/admin/episodes/{Guid.NewGuid()}");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task Insights_are_listed_with_filters_and_their_source_episode_count()
    {
        // Two insights share the leak tag and only the first is linked to episodes. The second is
        // strategic so that the category filter can pick it out.
        var linked = await fx.CreateInsightAsync("Memory leak in worker", "leak");
        await fx.CreateInsightAsync("Leak checks in review", "leak", "strategic");
        await fx.LinkAsync(linked, await fx.SubmitEpisodeAsync("Worker memory grows", "leak"),
            await fx.SubmitEpisodeAsync("Worker OOM killed", "leak"));

        // Both insights match status=validated without any validation call, so insights created
        // through the admin endpoint list as validated. The linked one reports sourceEpisodeCount
        // 2, one per linked episode.
        var (all, total) = await ListAsync("/api/v1/admin/insights?tags=leak&status=validated");
        Assert.Equal(2, total);
        Assert.Equal(2, all.EnumerateArray().Single(i => i.Str("id") == linked).Int("sourceEpisodeCount"));
        var (strategic, strategicTotal) = await ListAsync("/api/v1/admin/insights?tags=leak&category=strategic");
        Assert.Equal(1, strategicTotal);
        Assert.Equal("Leak checks in review", strategic[0].Str("situationPattern"));
    }

    [Fact]
    public async Task Insight_is_created_read_with_its_audit_log_and_linked_to_episodes()
    {
        // An empty situationPattern is refused with 400.
        var refused = await Admin.PostAsJsonAsync("/api/v1/admin/insights", new { category = "tactical", situationPattern = "", recommendation = "r" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        var created = await Admin.PostAsJsonAsync("/api/v1/admin/insights", new
        {
            category = "operational", situationPattern = "Slow login page", recommendation = "Add an index", confidence = 0.6, tags = new[] { "login" }
        });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await Json(created)).Str("id")!;

        var episode = await fx.SubmitEpisodeAsync("Login page takes 8 seconds", "login");
        // One real episode and one random id give linked 1, skipped 0, notFound 1: an unknown
        // episode id is counted, not fatal to the call.
        var link = await Json(await fx.LinkAsync(id, episode, Guid.NewGuid().ToString()));
        Assert.Equal((1, 0, 1), (link.Int("linked"), link.Int("skipped"), link.Int("notFound")));
        // Linking the same pair again counts as skipped, so the link is not stored twice.
        Assert.Equal(1, (await Json(await fx.LinkAsync(id, episode))).Int("skipped"));
        // An unknown insight gives 404, and a link call with no episode ids gives 400.
        Assert.Equal(HttpStatusCode.NotFound, (await fx.LinkAsync(Guid.NewGuid().ToString(), episode)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await fx.LinkAsync(id)).StatusCode);

        var detail = await Json(await Admin.GetAsync($"/api/v1/admin/insights/{id}"));
        // The confidence sent on creation, 0.6, comes back unchanged, and the audit log's first
        // entry is the creation.
        Assert.Equal(0.6f, detail.GetProperty("confidence").GetSingle());
        Assert.Equal(1, detail.Int("sourceEpisodeCount"));
        Assert.Equal("created", detail.GetProperty("auditLog")[0].Str("action"));
        // The link is also visible from the episode side, through the agent endpoint.
        var fromEpisode = await Json(await Admin.GetAsync($"/api/v1/agent/episodes/{episode}"));
        Assert.Equal(id, fromEpisode.GetProperty("insightIds")[0].GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.GetAsync($"/api/v1/admin/insights/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Validation_corrects_and_invalidation_records_the_reason()
    {
        var id = await fx.CreateInsightAsync("Timeouts calling the billing API", "billing");
        await fx.LinkAsync(id, await fx.SubmitEpisodeAsync("Billing API timed out", "billing"));

        // Validating with a corrected recommendation replaces the recommendation text and sets
        // confidence to 0.95 (checked to within 0.001), while the one source episode stays linked.
        var corrected = await Json(await Admin.PatchAsJsonAsync($"/api/v1/admin/insights/{id}/validate",
            new { correctedRecommendation = "Retry twice, then queue" }));
        Assert.Equal("Retry twice, then queue", corrected.Str("recommendation"));
        Assert.Equal(0.95f, corrected.GetProperty("confidence").GetSingle(), 0.001f);
        Assert.Equal(1, corrected.Int("sourceEpisodeCount"));

        // Invalidation takes a comment, sets the status to invalidated and keeps the tags.
        var invalidated = await Json(await Admin.PatchAsJsonAsync($"/api/v1/admin/insights/{id}/invalidate", new { comment = "billing API replaced" }));
        Assert.Equal("invalidated", invalidated.Str("status"));
        Assert.Equal("billing", invalidated.GetProperty("tags")[0].GetString());

        // The audit log lists the newest entry first, so after create, correct and invalidate it
        // reads invalidated, corrected, created, with the invalidation comment on entry 0.
        var log = (await Json(await Admin.GetAsync($"/api/v1/admin/insights/{id}"))).GetProperty("auditLog");
        Assert.Equal(new[] { "invalidated", "corrected", "created" }, log.EnumerateArray().Select(a => a.Str("action")));
        Assert.Equal("billing API replaced", log[0].Str("comment"));
        // Both status changes answer 404 for an unknown insight, even when sent an empty body.
        foreach (var action in new[] { "validate", "invalidate" })
        {
            var unknown = await Admin.PatchAsJsonAsync($"/api/v1/admin/insights/{Guid.NewGuid()}/{action}", new { });
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        }
    }

    [Fact]
    public async Task Tokens_are_listed_created_switched_and_revoked()
    {
        // The key returned on creation works at once as a client key for a scope it was given,
        // here episodes:read on the admin episode list.
        var created = await Json(await Admin.PostAsJsonAsync("/api/v1/admin/pats", new { name = "ci-bot", scopes = new[] { "episodes:read", "insights:read" } }));
        var read = await fx.Host.Client(created.Str("key")).GetAsync("/api/v1/admin/episodes");
        Assert.Equal(HttpStatusCode.OK, read.StatusCode);
        var id = created.Str("id");

        // Re-reads the token list on each call, so each check sees the state left by the previous
        // request.
        async Task<List<JsonElement>> List() =>
            (await Json(await Admin.GetAsync("/api/v1/admin/pats"))).EnumerateArray().ToList();
        var mine = (await List()).Single(p => p.Str("id") == id);
        // The listed entry has no key property, and its scopes come back in the order they were
        // sent.
        Assert.False(mine.TryGetProperty("key", out _));
        Assert.Equal(new[] { "episodes:read", "insights:read" }, mine.GetProperty("scopes").EnumerateArray().Select(s => s.GetString()));

        // An unknown scope is refused with an error that names that scope.
        var unknownScope = await Admin.PostAsJsonAsync("/api/v1/admin/pats", new { name = "x", scopes = new[] { "planets:write" } });
        Assert.Contains("planets:write", (await Json(unknownScope)).Str("error"));

        // Turning fair use off answers 204 and shows as fairUseApplies false on the next listing.
        // Deleting answers 204 and drops the token from the list.
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.PutAsJsonAsync($"/api/v1/admin/pats/{id}/fair-use", new { fairUseApplies = false })).StatusCode);
        Assert.False((await List()).Single(p => p.Str("id") == id).GetProperty("fairUseApplies").GetBoolean());
        Assert.Equal(HttpStatusCode.NoContent, (await Admin.DeleteAsync($"/api/v1/admin/pats/{id}")).StatusCode);
        Assert.DoesNotContain(await List(), p => p.Str("id") == id);
        // Delete and the fair-use change both answer 404 for an id that was never issued.
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.DeleteAsync($"/api/v1/admin/pats/{Guid.NewGuid()}")).StatusCode);
        var unknown = await Admin.PutAsJsonAsync($"/api/v1/admin/pats/{Guid.NewGuid()}/fair-use", new { fairUseApplies = true });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task Contributors_count_what_each_token_brought()
    {
        // The token gets just the three scopes needed to add one episode, one feedback and one
        // query, so each counter checked below should read 1.
        var pat = await Json(await Admin.PostAsJsonAsync("/api/v1/admin/pats", new { name = "contributor", scopes = new[] { "episodes:write", "feedback:write", "insights:query" } }));
        var agent = fx.Host.Client(pat.Str("key"));
        // The episode goes through the token's client, so it counts for that token. The insight is
        // made by admin and only serves as the feedback target.
        await fx.SubmitEpisodeAsync("Contributor episode", "contrib", caller: agent);
        var insight = await fx.CreateInsightAsync("Contributor insight", "contrib");
        await agent.PostAsJsonAsync($"/api/v1/agent/insights/{insight}/feedback", new { rating = "helpful" });
        await agent.PostAsJsonAsync("/api/v1/agent/query", new { situation = "contributor" });
        // A second token, created with fairUseApplies false and no activity, to check its status
        // label.
        var exempt = await Json(await Admin.PostAsJsonAsync("/api/v1/admin/pats", new { name = "exempt", scopes = new[] { "episodes:read" }, fairUseApplies = false }));

        var items = (await Json(await Admin.GetAsync("/api/v1/admin/contributors"))).GetProperty("items").EnumerateArray().ToList();
        // Finds a token's contributor row by matching patId to the id returned when the token was
        // created.
        JsonElement Of(JsonElement p) => items.Single(c => c.Str("patId") == p.Str("id"));
        var me = Of(pat);
        // The fixture's episode is complete, so episodeCount and completeEpisodeCount are both 1.
        // With this activity the score is above 0.5 and the status is Full, while the idle exempt
        // token reads Exempt.
        Assert.Equal((1, 1, 1, 1), (me.Int("episodeCount"), me.Int("completeEpisodeCount"), me.Int("feedbackCount"), me.Int("queryCount")));
        Assert.True(me.GetProperty("contributorScore").GetSingle() > 0.5f);
        Assert.Equal("Full", me.Str("currentStatus"));
        Assert.Equal("Exempt", Of(exempt).Str("currentStatus"));
    }

    [Fact]
    public async Task Query_logs_are_listed_with_filters_and_paging_and_read_one_by_one()
    {
        // The first query reuses the insight's own wording and the second a shorter form; both
        // carry the qlog tag filter.
        await fx.CreateInsightAsync("Query log insight", "qlog");
        await QueryAsync("query log insight", "qlog");
        var logged = await QueryAsync("query log", "qlog");

        // Filtering by client name and the qlog tag returns exactly this test's two queries.
        var filtered = await Json(await Admin.GetAsync("/api/v1/admin/query-logs?clientSystemName=admin&tag=qlog"));
        Assert.Equal(2, filtered.GetProperty("items").GetArrayLength());
        // Unfiltered, page 2 of size 1 holds one item, and the total includes other tests'
        // queries, so only a lower bound of 2 is checked.
        var paged = await Json(await Admin.GetAsync("/api/v1/admin/query-logs?page=2&pageSize=1"));
        Assert.Equal(1, paged.GetProperty("items").GetArrayLength());
        Assert.True(paged.Int("total") >= 2);

        // The queryLogId from a query response opens its log entry, which keeps the tag filter
        // that was sent.
        var one = await Json(await Admin.GetAsync($"/api/v1/admin/query-logs/{logged.Str("queryLogId")}"));
        Assert.Equal("qlog", one.GetProperty("filterTags")[0].GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await Admin.GetAsync($"/api/v1/admin/query-logs/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Heat_map_counts_queries_by_tag_insight_and_client()
    {
        await fx.CreateInsightAsync("Heat map insight", "heat");
        await QueryAsync("heat map insight", "heat");
        await QueryAsync("heat map", "heat");

        // Map fetches the heat map with a raw query string. Count sums every bucket of the series
        // with the given label, so the result does not depend on how many buckets the granularity
        // makes.
        async Task<JsonElement> Map(string query) => await Json(await Admin.GetAsync($"/api/v1/admin/heatmap?{query}"));
        int Count(JsonElement map, string label) =>
            map.GetProperty("series").EnumerateArray().Single(s => s.Str("label") == label)
                .GetProperty("values").EnumerateArray().Sum(v => v.GetInt32());
        // Both heat queries fall in the current week, so the heat series sums to 2, and the
        // response echoes the granularity it used.
        var byTag = await Map("dimension=tag&granularity=week");
        Assert.Equal("week", byTag.Str("granularity"));
        Assert.Equal(2, Count(byTag, "heat"));
        // A from date two days back, formatted yyyy-MM-dd, still covers both queries.
        Assert.Equal(2, Count(await Map($"dimension=tag&from={DateTime.UtcNow.AddDays(-2):yyyy-MM-dd}"), "heat"));
        // By insight, the series is labelled with the insight's situation pattern and its monthly
        // buckets still total 2.
        Assert.Equal(2, Count(await Map("dimension=insight&granularity=month"), "Heat map insight"));
        // An unknown dimension falls back to client. The admin series there holds these two
        // queries plus any others from the class, hence the lower bound.
        var fallback = await Map("dimension=planet");
        Assert.Equal("client", fallback.Str("dimension"));
        Assert.True(Count(fallback, "admin") >= 2);
    }

    [Fact]
    public async Task Export_carries_episodes_and_insights_and_import_brings_them_in()
    {
        var episode = await fx.SubmitEpisodeAsync("Exported episode", "export");
        var insight = await fx.CreateInsightAsync("Exported insight", "export");
        // The default export carries both episodes and insights, while episodes=false leaves the
        // episodes array empty.
        var export = await Json(await Admin.GetAsync("/api/v1/admin/export"));
        Assert.Contains(export.GetProperty("episodes").EnumerateArray(), e => e.Str("id") == episode);
        // The exported insight element is kept so it can be sent back unchanged in the import.
        var exported = export.GetProperty("insights").EnumerateArray().Single(i => i.Str("id") == insight);
        Assert.Equal(0, (await Json(await Admin.GetAsync("/api/v1/admin/export?episodes=false"))).GetProperty("episodes").GetArrayLength());

        // Imports one episode and two insights: the exported insight exactly as it came out, and a
        // new one with category planet.
        var import = await Json(await Admin.PostAsJsonAsync("/api/v1/admin/import", new
        {
            episodes = new[] { new { clientSystemName = "old", situation = "Imported episode", decisionChosenOption = "o", decisionReasoning = "r", escalationType = "human", tags = new[] { "imported" } } },
            insights = new object[] { exported, new { category = "planet", situationPattern = "Imported insight", recommendation = "r", confidence = 0.7, tags = new[] { "imported" } } },
        }));
        // Both insights count as imported, including the one that already exists in this host.
        Assert.Equal(1, import.GetProperty("imported").Int("episodes"));
        Assert.Equal(2, import.GetProperty("imported").Int("insights"));
        // Only the planet insight carries the imported tag, and it is listed with category
        // operational, so an unknown category is stored as operational.
        var (insights, _) = await ListAsync("/api/v1/admin/insights?tags=imported");
        Assert.Equal("operational", insights[0].Str("category"));
        // Imported episodes take their tags from a tags field rather than domainTags, and they are
        // found by that tag and by their escalation type.
        var (episodes, _) = await ListAsync("/api/v1/admin/episodes?tags=imported&escalationType=human");
        Assert.Equal("Imported episode", episodes[0].Str("situation"));
    }

    [Fact]
    public async Task Reindex_is_refused_while_embeddings_are_off()
    {
        // Under the test host's settings, even a forced reindex is refused with 400 and an error
        // mentioning No-Op.
        var response = await Admin.PostAsync("/api/v1/admin/reindex?force=true", null);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("No-Op", (await Json(response)).Str("error"));
    }
}
