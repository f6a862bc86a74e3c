/*
 * Settings tree for the application, with one root class grouping a nested class per area: host,
 * MCP, database, LLM, distillation, decay, query, auth, fair use and updates. Each class exposes
 * mutable properties with built-in defaults, so any value not overridden keeps the default shown
 * here.
 */
namespace Ogham.Application.Configuration;

public sealed class OghamConfig
{
    public const string SectionName = "Ogham";

    /// <summary>
    /// Every section is created inline with new(), so a freshly constructed root never returns null
    /// for a section.
    /// </summary>
    public HostConfig Host { get; set; } = new();
    public McpConfig Mcp { get; set; } = new();
    public DatabaseConfig Database { get; set; } = new();
    public LlmConfig Llm { get; set; } = new();
    public DistillationConfig Distillation { get; set; } = new();
    public DecayConfig Decay { get; set; } = new();
    public QueryConfig Query { get; set; } = new();
    public AuthConfig Auth { get; set; } = new();
    public FairUseConfig FairUse { get; set; } = new();
    public UpdateConfig Updates { get; set; } = new();
}

/// <summary>
/// Intervals are plain int hours and seconds; no range checks happen here, so zero or negative
/// values pass through unchanged.
/// </summary>
public sealed class UpdateConfig
{
    /// <summary>Enable automatic update checks at startup</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Manifest URL for update checks</summary>
    public string ManifestUrl { get; set; } = "https://updates.example/ogham-dist/latest.json";

    /// <summary>Minimum hours between checks (default 24)</summary>
    public int CheckIntervalHours { get; set; } = 24;

    /// <summary>Seconds to wait after startup before the first check (default 10)</summary>
    public int StartupDelaySeconds { get; set; } = 10;

    /// <summary>Optional: dismissed version — never shown again</summary>
    public string DismissedVersion { get; set; } = string.Empty;
}

public sealed class HostConfig
{
    /// <summary>
    /// All five switches default to true and are independent of one another.
    /// </summary>
    public bool AgentMcp { get; set; } = true;
    public bool AdminMcp { get; set; } = true;
    public bool AgentApi { get; set; } = true;
    public bool AdminApi { get; set; } = true;
    public bool UI { get; set; } = true;
}

public sealed class McpConfig
{
    public string Transport { get; set; } = "http";
    public int Port { get; set; } = 7100;
}

/// <summary>
/// Defaults give a local SQLite file named ogham.db beside the executable.
/// </summary>
public sealed class DatabaseConfig
{
    public string Provider { get; set; } = "sqlite";
    public string ConnectionString { get; set; } = "Data Source=ogham.db";
}

public sealed class LlmConfig
{
    /// <summary>
    /// Disabled by default; chat and embedding settings are kept apart, so provider, key, model and
    /// base URL can differ between them.
    /// </summary>
    public bool Enabled { get; set; } = false;
    public string Provider { get; set; } = "anthropic";
    public string ApiKey { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public string EmbeddingProvider { get; set; } = "openai";
    public string EmbeddingModel { get; set; } = string.Empty;
    public string EmbeddingApiKey { get; set; } = string.Empty;
    public string EmbeddingBaseUrl { get; set; } = string.Empty;
}

public sealed class DistillationConfig
{
    /// <summary>
    /// Each time value carries its unit in the name: 60 minutes, 30 seconds and 10 minutes by
    /// default.
    /// </summary>
    public int ProtectionWindowMinutes { get; set; } = 60;
    public int WorkerIntervalSeconds { get; set; } = 30;
    public int StaleProcessingThresholdMinutes { get; set; } = 10;
    public float DeduplicationThreshold { get; set; } = 0.7f;
}

public sealed class DecayConfig
{
    /// <summary>
    /// 730 days is two 365-day years; by the usual meaning of half-life, a value of 1.0 would fall
    /// to 0.5 over that span.
    /// </summary>
    public int DefaultHalfLifeDays { get; set; } = 730;
    public float FadingThreshold { get; set; } = 0.2f;
}

public sealed class QueryConfig
{
    /// <summary>
    /// Nothing here enforces DefaultLimit being at most MaxLimit; the defaults of 5 and 25 satisfy
    /// it.
    /// </summary>
    public int DefaultLimit { get; set; } = 5;
    public int MaxLimit { get; set; } = 25;
    public float DefaultMinEffectiveScore { get; set; } = 0.5f;
    /// <summary>
    /// Each instance gets its own new list holding the single status name "Validated".
    /// </summary>
    public List<string> DefaultStatus { get; set; } = ["Validated"];
    public float SemanticSimilarityThreshold { get; set; } = 0.35f;
    /// <summary>
    /// The default semantic and lexical weights sum to 0.9 rather than 1.0, and nothing here
    /// normalises them.
    /// </summary>
    public float SemanticWeight { get; set; } = 0.6f;
    public float LexicalWeight { get; set; } = 0.3f;
    public bool NormalizeToEnglish { get; set; } = true;
    public bool LexicalIdfWeighting { get; set; } = false;
}

public sealed class FairUseConfig
{
    /// <summary>
    /// Off by default through Enabled; grace period and reduced limit are counts, and the score
    /// cache TTL is seconds, so 300 means five minutes.
    /// </summary>
    public float ContributorThreshold { get; set; } = 0.2f;
    public int GracePeriodQueries { get; set; } = 10;
    public int ReducedLimit { get; set; } = 1;
    public float ReducedMinScore { get; set; } = 0.7f;
    public FairUseWeightsConfig Weights { get; set; } = new();
    public int ScoreCacheTtlSeconds { get; set; } = 300;
    public bool Enabled { get; set; } = false;
}

public sealed class FairUseWeightsConfig
{
    /// <summary>
    /// Default weights rank an episode highest at 1.0 and a query without feedback lowest at 0.1.
    /// </summary>
    public float Episode { get; set; } = 1.0f;
    public float CompleteEpisode { get; set; } = 0.5f;
    public float Outcome { get; set; } = 0.5f;
    public float Feedback { get; set; } = 0.3f;
    public float QueryWithoutFeedback { get; set; } = 0.1f;
}

public sealed class AuthConfig
{
    /// <summary>
    /// Two separate admin key slots, both empty strings by default.
    /// </summary>
    public string AdminKey1 { get; set; } = string.Empty;
    public string AdminKey2 { get; set; } = string.Empty;
}
