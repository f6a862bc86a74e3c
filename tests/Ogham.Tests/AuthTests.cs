/*
 * Checks the authentication and scope rules of the REST API. A table pairs endpoints with the
 * scope each needs. Each one is sent with no key, with an unknown key, with a token holding only
 * that scope and with a token holding all the other scopes, expecting 401, 401, anything but 401
 * or 403, and 403. Other tests start hosts with their own admin-key settings, refuse expired and
 * revoked tokens, and cover the first-run key file. The first-run tests run in a collection that
 * is kept out of parallel runs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Ogham.Api.Services;

namespace Ogham.Tests;

public class AuthTests(ApiFixture fx) : IClassFixture<ApiFixture>
{
    /// <summary>
    /// The seven non-admin scopes. Admin is appended separately where needed, so the token built
    /// for everything but admin holds all seven.
    /// </summary>
    private static readonly string[] Scopes =
        ["episodes:read", "episodes:write", "insights:read", "insights:write", "insights:query", "feedback:write", "tags:write"];

    /// <summary>
    /// A random id that matches no stored item. Requests using it find no data, and the scope test
    /// accepts the 404 or 400 they get because it rejects only 401 and 403.
    /// </summary>
    private static readonly string Id = Guid.NewGuid().ToString();

    /// <summary>Every REST endpoint with the scope it asks for.</summary>
    private static readonly (string Method, string Url, string Scope)[] Endpoints =
    [
        ("GET", $"agent/episodes/{Id}", "episodes:read"), ("POST", "agent/episodes", "episodes:write"),
        ("PATCH", $"agent/episodes/{Id}/outcome", "episodes:write"), ("POST", "agent/query", "insights:query"),
        ("POST", "agent/episodes/query", "insights:query"), ("GET", "agent/related?id=x&type=tag", "insights:read"),
        ("GET", $"agent/insights/{Id}/episodes", "insights:read"), ("POST", $"agent/insights/{Id}/feedback", "feedback:write"),
        ("GET", "admin/episodes", "episodes:read"), ("GET", $"admin/episodes/{Id}", "episodes:read"),
        ("GET", "admin/insights", "insights:read"), ("GET", $"admin/insights/{Id}", "insights:read"),
        ("POST", "admin/insights", "insights:write"), ("POST", $"admin/insights/{Id}/episodes", "insights:write"),
        ("PATCH", $"admin/insights/{Id}/validate", "insights:write"), ("PATCH", $"admin/insights/{Id}/invalidate", "insights:write"),
        ("GET", "admin/pats", "admin"), ("POST", "admin/pats", "admin"), ("DELETE", $"admin/pats/{Id}", "admin"),
        ("PUT", $"admin/pats/{Id}/fair-use", "admin"), ("GET", "admin/contributors", "admin"),
        ("GET", "admin/query-logs", "admin"), ("GET", $"admin/query-logs/{Id}", "admin"), ("GET", "admin/heatmap", "admin"),
        ("GET", "admin/export", "admin"), ("POST", "admin/import", "admin"), ("POST", "admin/reindex", "admin"),
    ];

    /// <summary>
    /// Requests other than GET and DELETE carry an empty JSON object, so body-taking endpoints
    /// receive a JSON body whose fields are all missing.
    /// </summary>
    private static Task<HttpResponseMessage> Send(HttpClient client, string method, string url)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), "/api/v1/" + url);
        if (method is not ("GET" or "DELETE"))
            request.Content = JsonContent.Create(new { });
        return client.SendAsync(request);
    }

    [Fact]
    public async Task Health_and_the_OpenAPI_document_need_no_key()
    {
        // Client(null) sends no key at all. Liveness, readiness and the OpenAPI document still
        // answer, and the document lists both agent and admin routes.
        var anonymous = fx.Host.Client(null);
        Assert.Contains("alive", await anonymous.GetStringAsync("/health"));
        Assert.Contains("Healthy", await anonymous.GetStringAsync("/health/ready"));
        var openApi = await anonymous.GetStringAsync("/openapi/v1.json");
        Assert.Contains("/api/v1/agent/query", openApi);
        Assert.Contains("/api/v1/admin/heatmap", openApi);
    }

    [Fact]
    public async Task Each_endpoint_refuses_a_missing_or_unknown_key()
    {
        // A missing key and a key that matches nothing both give 401 on each table endpoint.
        foreach (var client in new[] { fx.Host.Client(null), fx.Host.Client("not-a-key") })
        foreach (var (method, url, _) in Endpoints)
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send(client, method, url)).StatusCode);
    }

    [Fact]
    public async Task Each_endpoint_admits_its_scope_and_refuses_a_token_without_it()
    {
        // For each scope, admin included, one token holds only that scope and another holds all
        // the non-admin scopes except it.
        var only = new Dictionary<string, HttpClient>();
        var allBut = new Dictionary<string, HttpClient>();
        foreach (var scope in Scopes.Append("admin"))
        {
            only[scope] = fx.Host.Client(await fx.Host.CreatePatAsync(scope));
            allBut[scope] = fx.Host.Client(await fx.Host.CreatePatAsync(Scopes.Where(s => s != scope).ToArray()));
        }
        // The token with the scope only has to avoid 401 and 403, since random ids and empty
        // bodies give other errors. The token without it must get 403; for admin endpoints that
        // token holds all seven other scopes and is still refused.
        foreach (var (method, url, scope) in Endpoints)
        {
            var allowed = (await Send(only[scope], method, url)).StatusCode;
            Assert.True(allowed is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden), $"{method} {url}: {allowed}");
            Assert.Equal(HttpStatusCode.Forbidden, (await Send(allBut[scope], method, url)).StatusCode);
        }
        // The admin scope stands for every other one.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(only["admin"], "POST", "agent/query")).StatusCode);
    }

    [Fact]
    public async Task Both_admin_keys_are_accepted()
    {
        // Starts a host whose first admin key is empty and whose second is set. The second key
        // works, an empty key is refused rather than matching the empty setting, and the fixture's
        // admin key still works on its own host.
        using var host = new TestHost(("Ogham:Auth:AdminKey1", ""), ("Ogham:Auth:AdminKey2", "second-admin-key"));
        Assert.Equal(HttpStatusCode.OK, (await host.Client("second-admin-key").GetAsync("/api/v1/admin/pats")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client("").GetAsync("/api/v1/admin/pats")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await fx.Admin.GetAsync("/api/v1/admin/pats")).StatusCode);
    }

    [Fact]
    public async Task Expired_and_revoked_tokens_are_refused()
    {
        // Creates a token with an optional expiry and returns its id together with a client that
        // uses its key.
        async Task<(string Id, HttpClient Client)> Create(DateTime? expiresAt)
        {
            var body = await ApiFixture.Json(await fx.Admin.PostAsJsonAsync("/api/v1/admin/pats",
                new { name = "short-lived", scopes = new[] { "episodes:read" }, expiresAt }));
            return (body.Str("id")!, fx.Host.Client(body.Str("key")));
        }
        // An expiry one minute in the past gives 401 at once.
        var (_, expired) = await Create(DateTime.UtcNow.AddMinutes(-1));
        Assert.Equal(HttpStatusCode.Unauthorized, (await expired.GetAsync("/api/v1/admin/episodes")).StatusCode);

        var (id, valid) = await Create(DateTime.UtcNow.AddDays(1));
        Assert.Equal(HttpStatusCode.OK, (await valid.GetAsync("/api/v1/admin/episodes")).StatusCode);
        // After one successful call the listing shows lastUsedAt set. After deletion the same key
        // gives 401.
        var listed = (await ApiFixture.Json(await fx.Admin.GetAsync("/api/v1/admin/pats"))).EnumerateArray()
            .Single(p => p.Str("id") == id);
        Assert.NotNull(listed.Str("lastUsedAt"));
        await fx.Admin.DeleteAsync($"/api/v1/admin/pats/{id}");
        Assert.Equal(HttpStatusCode.Unauthorized, (await valid.GetAsync("/api/v1/admin/episodes")).StatusCode);
    }
}

[CollectionDefinition("First run", DisableParallelization = true)]
public class FirstRunCollection;

/// <summary>
/// Alone in its collection: the key file it makes beside the program would reach any other host
/// started meanwhile.
/// </summary>
[Collection("First run")]
public class FirstRunTests
{
    [Fact]
    public async Task First_start_without_an_admin_key_stores_a_new_key_and_tells_where()
    {
        // The generated key is stored in appsettings.local.json in the base directory. Deleting
        // that file in finally keeps later hosts from picking the key up.
        var file = Path.Combine(AppContext.BaseDirectory, "appsettings.local.json");
        // Console output is captured because the new key and the file path are printed there. The
        // original writer is restored in finally even when an assertion fails.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // With the first admin key empty, starting the host produces a new key, and anonymous
            // requests are still refused.
            using var host = new TestHost(("Ogham:Auth:AdminKey1", ""));
            var anonymous = host.Client(null);
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/v1/admin/pats")).StatusCode);

            // The key is read from the printed line. It must start with ogham_, appear in the
            // stored file and be accepted by the host.
            var key = Regex.Match(output.ToString(), @"Admin key: (\S+)").Groups[1].Value;
            Assert.StartsWith("ogham_", key);
            Assert.Contains(file, output.ToString());
            Assert.Contains(key, await File.ReadAllTextAsync(file));
            Assert.Equal(HttpStatusCode.OK, (await host.Client(key).GetAsync("/api/v1/admin/pats")).StatusCode);
        }
        finally
        {
            Console.SetOut(console);
            File.Delete(file);
        }
    }

    [Fact]
    public async Task Skipping_an_update_keeps_the_other_stored_settings_of_a_commented_file()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "appsettings.local.json");
        // A hand-written settings file with a comment and trailing commas, holding only AdminKey2.
        await File.WriteAllTextAsync(file, "{\n  // written by hand\n  \"Ogham\": { \"Auth\": { \"AdminKey2\": \"kept-key\", }, },\n}");
        try
        {
            using var host = new TestHost();
            // Storing a dismissed update version must read this file as it is and write it back
            // with both the existing key and the new version.
            var writer = host.Services.GetRequiredService<ISettingsWriterService>();
            await writer.PatchUpdateDismissedVersionAsync("2.0.0");
            var stored = await File.ReadAllTextAsync(file);
            Assert.Contains("kept-key", stored);
            Assert.Contains("2.0.0", stored);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
