/*
 * Supports the first-run setup flow. Setup counts as needed while both admin keys are blank. The
 * class also creates a random admin key, offers database file locations, and checks LLM completion
 * and embedding settings by sending one live request each. WriteConfigAsync merges the collected
 * SetupConfig into the same appsettings.local.json that SettingsWriterService patches and reads it
 * with the same options. Unlike the patcher, it replaces whole Ogham sections (Auth, Database,
 * Host, Mcp, Llm) and Logging instead of single keys. Afterwards it copies only the new admin key
 * into the shared OghamConfig, marks setup complete and does not reload configuration.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ogham.Application.Configuration;
using Ogham.Infrastructure.LlmAdapters;

namespace Ogham.Api.Services;

/// <summary>
/// Handles first-run admin key setup: key generation, config file writing, DB suggestions.
/// </summary>
public sealed class SetupService
{
    private readonly IWebHostEnvironment _env;
    private readonly OghamConfig _config;

    /// <summary>
    /// Held only in memory on this instance. It starts false and is set only through
    /// MarkSetupComplete, independently of IsSetupRequired.
    /// </summary>
    public bool IsSetupComplete { get; private set; }

    public SetupService(IWebHostEnvironment env, OghamConfig config)
    {
        _env = env;
        _config = config;
    }

    public void MarkSetupComplete() => IsSetupComplete = true;

    /// <summary>
    /// One non-blank key is enough to skip setup.
    /// </summary>
    public bool IsSetupRequired() =>
        string.IsNullOrWhiteSpace(_config.Auth.AdminKey1) &&
        string.IsNullOrWhiteSpace(_config.Auth.AdminKey2);

    /// <summary>
    /// 32 random bytes give 44 base64 characters ending in one '='. Swapping '+' and '/' for '-'
    /// and '_' and trimming the padding leaves 43 URL-safe characters, so the key is 49 characters
    /// with its "ogham_" prefix.
    /// </summary>
    public static string GenerateAdminKey()
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        return "ogham_" + Convert.ToBase64String(bytes)
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// <summary>
    /// The relative default always comes first. Each folder entry is added only when its lookup
    /// returns a non-blank path. A lookup that throws is skipped, so the other entries are still
    /// offered.
    /// </summary>
    public IReadOnlyList<(string Label, string Path)> GetDbPathSuggestions()
    {
        var list = new List<(string, string)>();

        list.Add(("ogham.db (default)", "ogham.db"));

        try
        {
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrWhiteSpace(roaming))
                list.Add(("AppData\\Roaming\\Ogham", Path.Combine(roaming, "Ogham", "ogham.db")));
        }
        catch { }

        try
        {
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(localApp))
                list.Add(("AppData\\Local\\Ogham", Path.Combine(localApp, "Ogham", "ogham.db")));
        }
        catch { }

        try
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(home))
                list.Add(("Home folder", Path.Combine(home, "ogham.db")));
        }
        catch { }

        return list;
    }

    /// <summary>
    /// Any provider other than "anthropic", compared case-insensitively, gets the OpenAI client.
    /// Only that client receives the trimmed base URL, or null when it is blank.
    /// </summary>
    public async Task<(bool Success, string? Error)> TestCompletionAsync(
        string provider, string apiKey, string model, string? baseUrl,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(model))
            return (false, "API key and model are required.");

        try
        {
            Application.Interfaces.ILlmClient llm = !provider.Equals("anthropic", StringComparison.OrdinalIgnoreCase)
                ? new OpenAiLlmClient(apiKey, model, string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl.Trim())
                : new AnthropicLlmClient(apiKey, model);
            // A blank reply returns (false, null), which is a failure with no error text.
            var response = await llm.CompleteAsync("Reply with the single word: ok", ct);
            // Any response from the LLM means connectivity and authentication are working.
            return (!string.IsNullOrWhiteSpace(response), null);
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException, including cancellation through ct, is reported as a
            // timeout.
            return (false, "Request timed out.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Always uses the OpenAI embedding client, whatever embedding provider the caller has in mind.
    /// </summary>
    public async Task<(bool Success, string? Error)> TestEmbeddingAsync(
        string apiKey, string model, string? baseUrl,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(model))
            return (false, "API key and model are required.");

        try
        {
            var embedder = new OpenAiEmbeddingClient(apiKey, model, string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl.Trim());
            var vector = await embedder.EmbedAsync("test", ct);
            // Success needs at least one dimension. An empty vector is a failure with an
            // explanatory message.
            return (vector.Length > 0, vector.Length == 0 ? "Received empty embedding vector." : null);
        }
        catch (OperationCanceledException)
        {
            return (false, "Request timed out.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Returns the full path written. If the existing file cannot be parsed, the method throws
    /// before changing anything.
    /// </summary>
    public async Task<string> WriteConfigAsync(SetupConfig cfg)
    {
        const string FileName = "appsettings.local.json";
        var path = Path.Combine(
            AppContext.BaseDirectory,
            FileName);

        // Merge into existing file if present
        JsonObject root;
        if (File.Exists(path))
        {
            var existing = await File.ReadAllTextAsync(path);
            // Read as the configuration reads it; unparsable or non-object content throws, and
            // the file is left as it was.
            root = JsonNode.Parse(existing, documentOptions: SettingsWriterService.ReadOptions)?.AsObject() ?? [];
        }
        else
        {
            root = [];
        }

        // Ogham section
        var ogham = root["Ogham"] as JsonObject;
        // A missing or non-object "Ogham" value is replaced by a new object.
        if (ogham is null)
        {
            ogham = new JsonObject();
            root["Ogham"] = ogham;
        }

        // The Auth section is replaced whole, so any AdminKey2 already in the file is dropped.
        ogham["Auth"] = new JsonObject
        {
            ["AdminKey1"] = cfg.AdminKey
        };

        ogham["Database"] = new JsonObject
        {
            ["Provider"]         = cfg.DatabaseProvider,
            ["ConnectionString"] = cfg.DatabaseConnectionString
        };

        ogham["Host"] = new JsonObject
        {
            ["AgentApi"]  = cfg.HostAgentApi,
            ["AdminApi"]  = cfg.HostAdminApi,
            ["AgentMcp"]  = cfg.HostAgentMcp,
            ["AdminMcp"]  = cfg.HostAdminMcp,
            ["UI"]        = cfg.HostUI
        };

        ogham["Mcp"] = new JsonObject
        {
            ["Transport"] = cfg.McpTransport,
            ["Port"]      = cfg.Port
        };

        var llm = new JsonObject { ["Enabled"] = cfg.LlmEnabled };
        // When the LLM is off, only Enabled is written, and the whole previous Llm section is
        // discarded.
        if (cfg.LlmEnabled)
        {
            llm["Provider"] = cfg.CompletionProvider;
            // Unlike PatchLlmAsync, keys are written even when empty.
            llm["ApiKey"]   = cfg.CompletionApiKey;
            llm["Model"] = cfg.CompletionModel;
            // The base URL is kept only for the exact, case-sensitive provider "openai-compatible"
            // and only when non-blank.
            if (cfg.CompletionProvider == "openai-compatible" && !string.IsNullOrWhiteSpace(cfg.CompletionBaseUrl))
                llm["BaseUrl"] = cfg.CompletionBaseUrl.Trim();

            llm["EmbeddingProvider"] = cfg.EmbeddingProvider;
            llm["EmbeddingApiKey"] = cfg.EmbeddingApiKey;
            llm["EmbeddingModel"] = cfg.EmbeddingModel;
            if (cfg.EmbeddingProvider == "openai-compatible" && !string.IsNullOrWhiteSpace(cfg.EmbeddingBaseUrl))
                llm["EmbeddingBaseUrl"] = cfg.EmbeddingBaseUrl.Trim();
        }
        ogham["Llm"] = llm;

        // Logging
        var logVerbosity = cfg.LogLevel switch
        {
            "Debug"       => "Information",
            "Information" => "Warning",
            _             => cfg.LogLevel
        };
        // Framework categories are set one step quieter than Default. Example: "Debug" gives
        // Default Debug with AspNetCore and EntityFrameworkCore at Information; "Warning" leaves
        // all three at Warning.
        root["Logging"] = new JsonObject
        {
            ["LogLevel"] = new JsonObject
            {
                ["Default"]                    = cfg.LogLevel,
                ["Microsoft.AspNetCore"]       = logVerbosity,
                ["Microsoft.EntityFrameworkCore"] = logVerbosity
            }
        };

        var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
        await File.WriteAllTextAsync(path, root.ToJsonString(jsonOptions));

        // Only the admin key is copied into memory. The other written sections are not applied to
        // _config here.
        _config.Auth.AdminKey1 = cfg.AdminKey;
        // This is reached only after a successful write, so a throw above leaves IsSetupComplete
        // false.
        MarkSetupComplete();

        return path;
    }
}

/// <summary>Collects all values from the setup wizard before writing to disk.</summary>
public sealed class SetupConfig
{
    public string AdminKey { get; set; } = "";

    public string DatabaseProvider { get; set; } = "sqlite";
    /// <summary>
    /// Points at the same relative file as the first path suggestion.
    /// </summary>
    public string DatabaseConnectionString { get; set; } = "Data Source=ogham.db";

    public bool HostAgentApi { get; set; } = true;
    public bool HostAdminApi { get; set; } = true;
    public bool HostAgentMcp { get; set; } = true;
    public bool HostAdminMcp { get; set; } = true;
    public bool HostUI { get; set; } = true;

    public string McpTransport { get; set; } = "http";
    /// <summary>
    /// Written under Ogham:Mcp:Port.
    /// </summary>
    public int Port { get; set; } = 5000;

    /// <summary>
    /// While false, none of the completion or embedding fields below reach the file.
    /// </summary>
    public bool LlmEnabled { get; set; } = false;
    public string CompletionProvider { get; set; } = "openai";
    public string CompletionApiKey { get; set; } = "";
    public string CompletionModel { get; set; } = "";
    public string CompletionBaseUrl { get; set; } = "";

    public string EmbeddingProvider { get; set; } = "openai";
    public string EmbeddingApiKey { get; set; } = "";
    public string EmbeddingModel { get; set; } = "";
    public string EmbeddingBaseUrl { get; set; } = "";

    /// <summary>
    /// Also sets the framework categories' level through the mapping in WriteConfigAsync.
    /// </summary>
    public string LogLevel { get; set; } = "Information";
}
