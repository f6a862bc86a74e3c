using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Ogham.Tests;

/// <summary>
/// The real program on a temporary SQLite file, with a known admin key; extra settings are passed
/// as "Ogham:..." pairs.
/// </summary>
public sealed class TestHost : WebApplicationFactory<Program>
{
    public const string AdminKey = "test-admin-key";
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"ogham-test-{Guid.NewGuid():N}.db");
    private readonly Dictionary<string, string?> _settings;

    public TestHost(params (string Key, string? Value)[] settings)
    {
        _settings = new Dictionary<string, string?>
        {
            ["Ogham:Database:Provider"] = "sqlite",
            ["Ogham:Database:ConnectionString"] = $"Data Source={_dbPath}",
            ["Ogham:Auth:AdminKey1"] = AdminKey,
            ["Ogham:Updates:Enabled"] = "false",
        };
        foreach (var (key, value) in settings)
            _settings[key] = value;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var (key, value) in _settings)
            builder.UseSetting(key, value);
    }

    /// <summary>
    /// A client that sends the given key as a Bearer token (none when null).
    /// </summary>
    public HttpClient Client(string? key = AdminKey)
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        if (key is not null)
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
        return client;
    }

    /// <summary>
    /// Creates a personal access token with the given scopes through the admin API and returns its key.
    /// </summary>
    public async Task<string> CreatePatAsync(params string[] scopes)
    {
        var response = await Client().PostAsJsonAsync("/api/v1/admin/pats", new { name = "test", scopes });
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
        return body.GetProperty("key").GetString()!;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var suffix in new[] { "", "-wal", "-shm" })
            File.Delete(_dbPath + suffix);
    }
}
