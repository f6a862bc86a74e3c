/*
 * Drives the web console end to end on a fresh TestHost per test, each with its own SQLite file.
 * Each test seeds data through the JSON API with the admin Bearer key, or directly through
 * IOghamDb, then signs in through the login form. It then asserts on the decoded HTML of a page.
 * Page reads go through a client that has no Authorization header, so the cookie from SignInAsync
 * is its only credential.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Ogham.Application.Interfaces;
using Ogham.Domain.Entities;

namespace Ogham.Tests;

/// <summary>
/// The web console through the real host: sign in with the login form, then read the page as the
/// server prerenders it.
/// </summary>
public class UiTests
{
    /// <summary>
    /// Posts the key as the "apiKey" form field. TestHost.Client turns off auto-redirect, so the
    /// 302 and its Location can be checked here. The default is the admin key; a personal access
    /// token key signs in with only that token's scopes.
    /// </summary>
    private static async Task<HttpClient> SignInAsync(TestHost host, string key = TestHost.AdminKey)
    {
        var client = host.Client(null);
        var response = await client.PostAsync("/ui/do-login", new FormUrlEncodedContent([new("apiKey", key)]));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/ui/episodes", response.Headers.Location?.OriginalString);
        return client;
    }

    /// <summary>
    /// Submits as admin with a fixed client name, decision and reasoning, then returns the
    /// "episodeId" read from the response body; the status code is not checked here.
    /// </summary>
    private static async Task<Guid> SubmitEpisodeAsync(TestHost host, string situation, params string[] tags)
    {
        var response = await host.Client().PostAsJsonAsync("/api/v1/agent/episodes", new
        {
            clientSystemName = "billing-bot", situation, decisionChosenOption = "Ask the customer",
            decisionReasoning = "VAT rules need it", domainTags = tags,
        });
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("episodeId").GetGuid();
    }

    /// <summary>
    /// Every insight gets category "tactical" and the single tag "billing", which the tags test
    /// counts on.
    /// </summary>
    private static async Task<Guid> CreateInsightAsync(TestHost host, string pattern, string recommendation, params Guid[] episodeIds)
    {
        var client = host.Client();
        var response = await client.PostAsJsonAsync("/api/v1/admin/insights", new
        {
            category = "tactical", situationPattern = pattern, recommendation, tags = new[] { "billing" },
        });
        var id = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        // Linking episodes is a second call to its own endpoint, made only when ids are given;
        // with none, the insight has no source episodes.
        if (episodeIds.Length > 0)
            (await client.PostAsJsonAsync($"/api/v1/admin/insights/{id}/episodes", new { episodeIds })).EnsureSuccessStatusCode();
        return id;
    }

    /// <summary>
    /// Requires 200, so a redirect to login fails here rather than passing silently. Entities are
    /// decoded so assertions can use plain text.
    /// </summary>
    private static async Task<string> PageAsync(HttpClient client, string path)
    {
        var response = await client.GetAsync(path);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Wrong_key_returns_to_the_login_page_with_the_error()
    {
        using var host = new TestHost();
        var client = host.Client(null);
        var response = await client.PostAsync("/ui/do-login", new FormUrlEncodedContent([new("apiKey", "wrong")]));
        // The failure is signalled only by the error=1 query flag. The next two reads show the
        // message depends on that flag alone.
        Assert.Equal("/ui/login?error=1", response.Headers.Location?.OriginalString);
        Assert.Contains("Invalid or expired API key.", await PageAsync(client, "/ui/login?error=1"));
        Assert.DoesNotContain("Invalid or expired API key.", await PageAsync(client, "/ui/login"));
    }

    [Fact]
    public async Task Without_a_cookie_a_page_redirects_to_login()
    {
        using var host = new TestHost();
        var response = await host.Client(null).GetAsync("/ui/episodes");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // StartsWith accepts any query string the redirect appends after the login path.
        Assert.StartsWith("/ui/login", response.Headers.Location?.PathAndQuery);
    }

    [Fact]
    public async Task A_token_sees_its_pages_and_a_refusal_elsewhere()
    {
        using var host = new TestHost();
        await SubmitEpisodeAsync(host, "Invoice arrives without a VAT id", "billing");
        // The episode is stored before sign-in; the token holds only "episodes:read".
        var client = await SignInAsync(host, await host.CreatePatAsync("episodes:read"));
        var episodes = await PageAsync(client, "/ui/episodes");
        Assert.Contains("Invoice arrives without a VAT id", episodes);
        // For this token the api-keys link is left out of the page. Opening that page directly
        // still returns 200 with a refusal message instead of a redirect.
        Assert.DoesNotContain("href=\"/ui/api-keys\"", episodes);
        Assert.Contains("This key is not allowed to open this page.", await PageAsync(client, "/ui/api-keys"));
    }

    [Fact]
    public async Task Episodes_page_lists_the_stored_episodes()
    {
        using var host = new TestHost();
        await SubmitEpisodeAsync(host, "Invoice arrives without a VAT id", "billing");
        var html = await PageAsync(await SignInAsync(host), "/ui/episodes");
        Assert.Contains("Invoice arrives without a VAT id", html);
        // One stored episode gives the pager text "1 entries, page 1 of 1".
        Assert.Contains("1 entries, page 1 of 1", html);
        Assert.Contains("href=\"/ui/api-keys\"", html);
    }

    [Fact]
    public async Task Episode_page_shows_the_episode_and_its_insight()
    {
        using var host = new TestHost();
        var episodeId = await SubmitEpisodeAsync(host, "Invoice arrives without a VAT id", "billing");
        await CreateInsightAsync(host, "Invoices without VAT id", "Ask first", episodeId);
        var html = await PageAsync(await SignInAsync(host), $"/ui/episodes/{episodeId}");
        Assert.Contains("VAT rules need it", html);
        // The count in the heading reflects the single episode linked by CreateInsightAsync.
        Assert.Contains("Linked insights (1)", html);
    }

    [Fact]
    public async Task Insights_page_lists_the_stored_insights()
    {
        using var host = new TestHost();
        await CreateInsightAsync(host, "Duplicate supplier records", "Merge after checking the IBAN");
        var html = await PageAsync(await SignInAsync(host), "/ui/insights");
        Assert.Contains("Duplicate supplier records", html);
        // An insight created through the admin API is listed with the status text "Validated".
        Assert.Contains("Validated", html);
    }

    [Fact]
    public async Task Insight_page_shows_the_recommendation_and_source_episodes()
    {
        using var host = new TestHost();
        var episodeId = await SubmitEpisodeAsync(host, "Invoice arrives without a VAT id", "billing");
        var id = await CreateInsightAsync(host, "Invoices without VAT id", "Ask for the VAT id before booking", episodeId);
        var html = await PageAsync(await SignInAsync(host), $"/ui/insights/{id}");
        Assert.Contains("Ask for the VAT id before booking", html);
        Assert.Contains("Source episodes (1)", html);
        Assert.Contains("Invoice arrives without a VAT id", html);
    }

    [Fact]
    public async Task Tags_page_counts_the_episodes_and_insights_using_a_tag()
    {
        using var host = new TestHost();
        var episodeId = await SubmitEpisodeAsync(host, "Invoice arrives without a VAT id", "payments");
        await CreateInsightAsync(host, "Invoices without VAT id", "Ask first", episodeId);
        var html = await PageAsync(await SignInAsync(host), "/ui/tags");
        // Each pattern walks one table row: tag name, a "Default" cell, the episode count, then
        // the insight count. "payments" is used by the episode only, giving 1 and 0. "billing"
        // comes from CreateInsightAsync, giving 0 and 1.
        Assert.Matches(@"payments</td>\s*<td[^>]*>Default</td>\s*<td[^>]*>1</td>\s*<td[^>]*>0</td>", html);
        Assert.Matches(@"billing</td>\s*<td[^>]*>Default</td>\s*<td[^>]*>0</td>\s*<td[^>]*>1</td>", html);
    }

    [Fact]
    public async Task Heat_map_shows_two_clients_over_two_days()
    {
        using var host = new TestHost();
        var today = DateTime.UtcNow.AddMinutes(-1);
        // Query logs have no API here, so rows are added through a scoped IOghamDb and saved
        // before the scope closes. The rows are client-a today, and client-b both yesterday and
        // today.
        using (var scope = host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<IOghamDb>();
            foreach (var (client, at) in new[] { ("client-a", today), ("client-b", today.AddDays(-1)), ("client-b", today) })
                db.QueryLogs.Add(new QueryLog { Id = Guid.NewGuid(), Timestamp = at, ClientSystemName = client, Situation = "s", Mode = "insights" });
            await db.SaveChangesAsync();
        }
        var html = await PageAsync(await SignInAsync(host), "/ui/heatmap");
        // Two distinct client names give two rows.
        Assert.Contains("2 rows", html);
        // Each row begins with at least one zero cell for earlier days. client-a then ends with a
        // single 1 for today, while client-b ends with 1 for yesterday and 1 for today.
        Assert.Matches(@"<th>client-a</th>(<td[^>]*>0</td>)+<td[^>]*>1</td></tr>", html);
        Assert.Matches(@"<th>client-b</th>(<td[^>]*>0</td>)+<td[^>]*>1</td><td[^>]*>1</td></tr>", html);
    }

    [Fact]
    public async Task Api_keys_page_lists_the_tokens()
    {
        using var host = new TestHost();
        // The token is created with a name and one scope, and both must appear on the admin's
        // api-keys page.
        var response = await host.Client().PostAsJsonAsync("/api/v1/admin/pats", new { name = "build-agent", scopes = new[] { "tags:write" } });
        response.EnsureSuccessStatusCode();
        var html = await PageAsync(await SignInAsync(host), "/ui/api-keys");
        Assert.Contains("build-agent", html);
        Assert.Contains("tags:write", html);
    }

    [Fact]
    public async Task Help_and_license_pages_render_their_content()
    {
        using var host = new TestHost();
        // Help is not public: an anonymous request redirects to login, and its body must not
        // contain the admin key.
        var anonymous = await host.Client(null).GetAsync("/ui/help");
        Assert.Equal(HttpStatusCode.Redirect, anonymous.StatusCode);
        Assert.StartsWith("/ui/login", anonymous.Headers.Location?.PathAndQuery);
        Assert.DoesNotContain(TestHost.AdminKey, await anonymous.Content.ReadAsStringAsync());
        var client = await SignInAsync(host);
        // Once signed in, help shows the start-up argument filled with the configured admin key.
        Assert.Contains($"--Ogham:Auth:AdminKey1={TestHost.AdminKey}", await PageAsync(client, "/ui/help"));
        Assert.Contains("Licensed under the Apache License", await PageAsync(client, "/ui/license"));
    }
}
