/*
 * Persists settings edited at run time by merging them into appsettings.local.json in the
 * application's base directory, then copies the same values onto the shared OghamConfig object.
 * Each public Patch method builds a JsonObject for one colon-separated section and passes it to
 * PatchSectionAsync. It updates _config only after that call returns, so a read, parse or write
 * that throws leaves memory unchanged. PatchSectionAsync reads the file or starts empty, finds or
 * creates the section, overwrites only the given keys, rewrites the whole file and reloads the
 * configuration when it can.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Ogham.Application.Configuration;
using Ogham.Application.Interfaces;

namespace Ogham.Api.Services;

public sealed class SettingsWriterService : ISettingsWriterService
{
    /// <summary>
    /// Used only to trigger a reload, and only when the injected instance is an IConfigurationRoot.
    /// </summary>
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Shared settings object whose properties are assigned in place, so other code holding the
    /// same instance sees the new values.
    /// </summary>
    private readonly OghamConfig _config;

    public SettingsWriterService(IConfiguration configuration, OghamConfig config)
    {
        _configuration = configuration;
        _config = config;
    }

    /// <summary>
    /// The last parameter is stored under the JSON and property name
    /// StaleProcessingThresholdMinutes.
    /// </summary>
    public async Task PatchDistillationAsync(int protectionWindowMinutes, int workerIntervalSeconds, int staleThresholdMinutes)
    {
        await PatchSectionAsync("Ogham:Distillation", new JsonObject
        {
            ["ProtectionWindowMinutes"]       = protectionWindowMinutes,
            ["WorkerIntervalSeconds"]         = workerIntervalSeconds,
            ["StaleProcessingThresholdMinutes"] = staleThresholdMinutes
        });

        // Runs after the file write, so memory follows the file only when the write succeeded.
        _config.Distillation.ProtectionWindowMinutes         = protectionWindowMinutes;
        _config.Distillation.WorkerIntervalSeconds           = workerIntervalSeconds;
        _config.Distillation.StaleProcessingThresholdMinutes = staleThresholdMinutes;
    }

    public async Task PatchDecayAsync(int defaultHalfLifeDays, float fadingThreshold)
    {
        await PatchSectionAsync("Ogham:Decay", new JsonObject
        {
            ["DefaultHalfLifeDays"] = defaultHalfLifeDays,
            ["FadingThreshold"]     = Math.Round(fadingThreshold, 6)
        });

        _config.Decay.DefaultHalfLifeDays = defaultHalfLifeDays;
        // Memory keeps the unrounded float, so it can differ from the file past the sixth decimal.
        _config.Decay.FadingThreshold     = fadingThreshold;
    }

    public async Task PatchQueryAsync(int defaultLimit, int maxLimit, float defaultMinEffectiveScore, float semanticSimilarityThreshold)
    {
        await PatchSectionAsync("Ogham:Query", new JsonObject
        {
            ["DefaultLimit"]              = defaultLimit,
            ["MaxLimit"]                  = maxLimit,
            ["DefaultMinEffectiveScore"]  = Math.Round(defaultMinEffectiveScore, 6),
            ["SemanticSimilarityThreshold"] = Math.Round(semanticSimilarityThreshold, 6)
        });

        _config.Query.DefaultLimit                  = defaultLimit;
        _config.Query.MaxLimit                      = maxLimit;
        _config.Query.DefaultMinEffectiveScore      = defaultMinEffectiveScore;
        _config.Query.SemanticSimilarityThreshold   = semanticSimilarityThreshold;
    }

    /// <summary>
    /// When disabled, only Enabled is written, and the other Llm keys already in the file stay
    /// because only the given keys are overwritten. Both base URLs must be non-null because Trim is
    /// called on them.
    /// </summary>
    public async Task PatchLlmAsync(bool enabled, string provider, string apiKey, string model, string baseUrl, string embeddingProvider, string embeddingApiKey, string embeddingModel, string embeddingBaseUrl)
    {
        var values = new JsonObject { ["Enabled"] = enabled };
        if (enabled)
        {
            values["Provider"] = provider;
            // A blank key is left out, so an empty form field keeps the stored key instead of
            // erasing it.
            if (!string.IsNullOrEmpty(apiKey)) values["ApiKey"] = apiKey;
            values["Model"] = model;
            values["BaseUrl"] = baseUrl.Trim();

            values["EmbeddingProvider"] = embeddingProvider;
            if (!string.IsNullOrEmpty(embeddingApiKey)) values["EmbeddingApiKey"] = embeddingApiKey;
            values["EmbeddingModel"] = embeddingModel;
            values["EmbeddingBaseUrl"] = embeddingBaseUrl.Trim();
        }

        await PatchSectionAsync("Ogham:Llm", values);

        _config.Llm.Enabled = enabled;
        // In memory, blank provider, key and model values are skipped whether or not the feature
        // is enabled.
        if (!string.IsNullOrEmpty(provider)) _config.Llm.Provider = provider;
        if (!string.IsNullOrEmpty(apiKey)) _config.Llm.ApiKey = apiKey;
        if (!string.IsNullOrEmpty(model)) _config.Llm.Model = model;
        // The in-memory base URL is always replaced by the trimmed argument, including an empty
        // one.
        _config.Llm.BaseUrl = baseUrl.Trim();

        if (!string.IsNullOrEmpty(embeddingProvider)) _config.Llm.EmbeddingProvider = embeddingProvider;
        if (!string.IsNullOrEmpty(embeddingApiKey)) _config.Llm.EmbeddingApiKey = embeddingApiKey;
        if (!string.IsNullOrEmpty(embeddingModel)) _config.Llm.EmbeddingModel = embeddingModel;
        _config.Llm.EmbeddingBaseUrl = embeddingBaseUrl.Trim();
    }

    public async Task PatchHostAsync(bool agentMcp, bool adminMcp, bool agentApi, bool adminApi, bool ui)
    {
        await PatchSectionAsync("Ogham:Host", new JsonObject
        {
            ["AgentMcp"] = agentMcp,
            ["AdminMcp"] = adminMcp,
            ["AgentApi"] = agentApi,
            ["AdminApi"] = adminApi,
            ["UI"]       = ui
        });
        _config.Host.AgentMcp = agentMcp;
        _config.Host.AdminMcp = adminMcp;
        _config.Host.AgentApi = agentApi;
        _config.Host.AdminApi = adminApi;
        _config.Host.UI       = ui;
    }

    /// <summary>
    /// Blank keys are ignored, so either admin key can be changed without resending the other.
    /// </summary>
    public async Task PatchAuthAsync(string adminKey1, string adminKey2)
    {
        var values = new JsonObject();
        if (!string.IsNullOrEmpty(adminKey1)) values["AdminKey1"] = adminKey1;
        if (!string.IsNullOrEmpty(adminKey2)) values["AdminKey2"] = adminKey2;
        // When both keys are blank, there is no file write and no reload.
        if (values.Count > 0)
            await PatchSectionAsync("Ogham:Auth", values);

        if (!string.IsNullOrEmpty(adminKey1)) _config.Auth.AdminKey1 = adminKey1;
        if (!string.IsNullOrEmpty(adminKey2)) _config.Auth.AdminKey2 = adminKey2;
    }

    public async Task PatchUpdatesEnabledAsync(bool enabled)
    {
        await PatchSectionAsync("Ogham:Updates", new JsonObject
        {
            ["Enabled"] = enabled
        });
        _config.Updates.Enabled = enabled;
    }

    /// <summary>
    /// This shares the Ogham:Updates section with PatchUpdatesEnabledAsync. Each call writes only
    /// its own key, so the other key survives.
    /// </summary>
    public async Task PatchUpdateDismissedVersionAsync(string version)
    {
        await PatchSectionAsync("Ogham:Updates", new JsonObject
        {
            ["DismissedVersion"] = version
        });
        _config.Updates.DismissedVersion = version;
    }

    /// <summary>
    /// Example: "Ogham:Auth" splits into ["Ogham","Auth"]. The loop makes sure "Ogham" holds an
    /// object, and "Auth" becomes the section whose keys are overwritten. Keys not in values are
    /// kept.
    /// </summary>
    private async Task PatchSectionAsync(string sectionPath, JsonObject values)
    {
        // SetupService.WriteConfigAsync writes the same file.
        const string FileName = "appsettings.local.json";
        var path = Path.Combine(AppContext.BaseDirectory, FileName);

        JsonObject root;
        if (File.Exists(path))
        {
            var json = await File.ReadAllTextAsync(path);
            // A file holding JSON null yields an empty root. Comments and trailing commas are
            // read as the configuration reads them; unparsable text or a non-object root throws,
            // so the file and memory stay as they were.
            root = JsonNode.Parse(json, documentOptions: ReadOptions)?.AsObject() ?? [];
        }
        else
        {
            root = new JsonObject();
        }

        // Navigate / create the nested path  e.g. "Ogham:Auth"
        var parts   = sectionPath.Split(':');
        var current = root;
        for (var i = 0; i < parts.Length - 1; i++)
        {
            // A missing key, or a non-object value such as a string, is replaced by an empty
            // object, and that value is lost.
            if (current[parts[i]] is not JsonObject next)
            {
                next = new JsonObject();
                current[parts[i]] = next;
            }
            current = next;
        }

        var lastKey = parts[^1];
        // A non-object value at the section key is likewise replaced by a new object.
        if (current[lastKey] is not JsonObject section)
        {
            section = new JsonObject();
            current[lastKey] = section;
        }

        foreach (var (key, val) in values)
            section[key] = val?.DeepClone();

        // The whole file is rewritten from the parsed tree. Comments skipped on read are gone, and
        // the formatting becomes indented.
        await File.WriteAllTextAsync(path, root.ToJsonString(WriteOptions));

        // Reload the configuration so the new values apply without an app restart.
        if (_configuration is IConfigurationRoot configurationRoot)
            configurationRoot.Reload();
    }


    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    /// <summary>
    /// Internal so that SetupService parses the file with the same tolerance for comments and
    /// trailing commas.
    /// </summary>
    internal static readonly JsonDocumentOptions ReadOptions = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
}
