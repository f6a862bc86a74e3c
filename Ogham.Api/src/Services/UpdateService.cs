using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using Ogham.Application.Configuration;

namespace Ogham.Api.Services;

/// <summary>
/// Shape of the release manifest JSON read by <see cref="UpdateService"/>.
/// </summary>
public sealed record UpdateManifest
{
    [JsonPropertyName("version")] public string Version { get; init; } = string.Empty;
    [JsonPropertyName("releaseDate")] public string? ReleaseDate { get; init; }
    [JsonPropertyName("downloadUrl")] public string? DownloadUrl { get; init; }
    [JsonPropertyName("directDownloadUrl")] public string? DirectDownloadUrl { get; init; }
    [JsonPropertyName("releaseNotesUrl")] public string? ReleaseNotesUrl { get; init; }
    [JsonPropertyName("minSupportedVersion")] public string? MinSupportedVersion { get; init; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; init; }
}

/// <summary>
/// Checks whether a newer Ogham release is available by reading the release manifest over
/// anonymous HTTP (see <see cref="UpdateManifest"/>). Never installs anything. Swallows all failures
/// (offline / malformed JSON) and just leaves the state unchanged, so it never throws into a caller.
/// Holds its own <see cref="HttpClient"/> with no handlers attached.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Case-insensitive matching also accepts manifests whose keys differ in case from the
    /// JsonPropertyName values, such as "Version" or "DownloadURL".
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly OghamConfig _config;
    private readonly ILogger<UpdateService> _logger;
    private readonly HttpClient _http;

    public UpdateService(OghamConfig config, ILogger<UpdateService> logger)
    {
        _config = config;
        _logger = logger;
        // No DelegatingHandler attached on purpose.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        // Read once at construction and never refreshed, so the running version stays fixed for
        // this instance's lifetime.
        CurrentVersion = ReadCurrentVersion();
    }

    /// <summary>
    /// Fired after every attempted check (success or failure) so any UI watching
    /// <see cref="UpdateAvailable"/> refreshes without polling.
    /// </summary>
    public event Action? StateChanged;

    public string CurrentVersion { get; }
    public string? LatestVersion { get; private set; }
    public string? DownloadUrl { get; private set; }
    public string? ReleaseNotesUrl { get; private set; }
    public string? ReleaseDate { get; private set; }
    /// <summary>
    /// Set only when a manifest with a version arrives. A failed or empty check leaves the previous
    /// time in place.
    /// </summary>
    public DateTimeOffset? LastChecked { get; private set; }

    /// <summary>
    /// True only when the manifest is newer than what's running AND newer than a user-dismissed
    /// version (if any).
    /// </summary>
    public bool UpdateAvailable =>
        LatestVersion is not null
        && IsNewer(LatestVersion, CurrentVersion)
        && (string.IsNullOrWhiteSpace(_config.Updates.DismissedVersion)
            || IsNewer(LatestVersion, _config.Updates.DismissedVersion));

    /// <summary>
    /// Best-effort manifest fetch + compare. Never throws — see class doc.
    /// </summary>
    public async Task CheckAsync(CancellationToken ct = default)
    {
        // This return comes before the try, so a disabled check does not raise StateChanged.
        if (!_config.Updates.Enabled)
            return;

        try
        {
            // A timeout, a non-success status, bad JSON or cancellation all throw here and end in
            // the catch below.
            var manifest = await _http.GetFromJsonAsync<UpdateManifest>(_config.Updates.ManifestUrl, ManifestJsonOptions, ct);
            // Earlier Latest/Download values are kept as they were. StateChanged still fires from
            // the finally block.
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
            {
                _logger.LogDebug("Update manifest was empty or had no version.");
                return;
            }

            // Trimmed so that padding such as " 1.4.0 " still parses and compares.
            LatestVersion = manifest.Version.Trim();
            DownloadUrl = manifest.DownloadUrl;
            ReleaseNotesUrl = manifest.ReleaseNotesUrl;
            ReleaseDate = manifest.ReleaseDate;
            LastChecked = DateTimeOffset.Now;

            if (UpdateAvailable)
                _logger.LogInformation("Update available: {Latest} (running {Current}).", LatestVersion, CurrentVersion);
            else
                _logger.LogDebug("Up to date: latest {Latest}, running {Current}.", LatestVersion, CurrentVersion);
        }
        catch (Exception ex)
        {
            // Logged at debug level only. The caller sees no exception, and the last good state
            // stays visible.
            _logger.LogDebug(ex, "Update check failed (ignored).");
        }
        finally
        {
            // Runs on success, on the early return for an empty manifest and on failure alike.
            StateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Lets a UI re-render <see cref="UpdateAvailable"/> consumers without a network round trip.
    /// </summary>
    public void NotifyStateChanged() => StateChanged?.Invoke();

    /// <summary>
    /// Semver-ish "is this newer" compare: parses <c>major.minor.patch</c>, ignoring a leading "v" and any
    /// pre-release or build suffix. Returns false when either value is null or blank; other unparseable
    /// parts count as 0.
    /// </summary>
    public static bool IsNewer(string candidate, string? baseline)
    {
        // Example: ("v1.10.0", "1.9.3") is true because parts compare as numbers. ("1.2.0-beta",
        // "1.2.0") is false because the suffix is dropped and both become 1.2.0.
        if (!TryParse(candidate, out var candidateVersion))
            return false;
        if (!TryParse(baseline, out var baselineVersion))
            return false;
        return candidateVersion > baselineVersion;
    }

    private static bool TryParse(string? value, out Version version)
    {
        // The out value must be assigned before the blank-input early return.
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Drop a leading "v"/"V" and anything after a "-" (pre-release suffix), "+" (build metadata) or a space —
        // this service only ever needs major.minor.patch ordering.
        var core = value.Trim().TrimStart('v', 'V');
        // Example: "v2.1.0-rc.1+abc" becomes "2.1.0". Cutting at '-' also means no negative part
        // can reach Version's constructor, which throws on negatives.
        var stop = core.IndexOfAny(['-', '+', ' ']);
        if (stop >= 0)
            core = core[..stop];

        var parts = core.Split('.');
        // A missing, non-numeric or int-overflowing part becomes 0: "2" gives 2.0.0, and "2.x.5"
        // gives 2.0.5.
        int Get(int i) => i < parts.Length && int.TryParse(parts[i], out var n) ? n : 0;
        version = new Version(Get(0), Get(1), Get(2));
        return true;
    }

    private static string ReadCurrentVersion()
    {
        // GetEntryAssembly can be null, for example under some test hosts. In that case the
        // assembly containing this class is used.
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            // Strip a "+<metadata>" build suffix.
            var plus = info.IndexOf('+');
            // Example: "1.4.2+abc123" becomes "1.4.2", which matches the form that TryParse also
            // reduces to.
            return (plus >= 0 ? info[..plus] : info).Trim();
        }

        var version = assembly.GetName().Version;
        // With no version at all, "0.0.0" makes any manifest version above 0.0.0 count as newer.
        return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }
}
