/*
 * Exposes four admin MCP tools, for statistics, bulk export, bulk import and embedding reindexing,
 * each returning its result as a JSON string. Every tool begins with McpScopeGuard.Require on the
 * current HTTP context and returns the guard's string as its whole answer when it is non-null.
 * Export reads all rows through the episode and insight list calls and projects them into
 * camelCase objects with lowercased enum names. Import reads that same shape back from raw JSON
 * arrays, parsing enums case-insensitively, and replays each item through the submit-episode and
 * create-insight commands. Reindex passes its flag to the reindex service and reports the counts
 * it returns.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Server;
using Ogham.Application.Commands;
using Ogham.Application.Interfaces;
using Ogham.Application.Queries;
using Ogham.Domain.Enums;
using Ogham.Domain.ValueObjects;

namespace Ogham.Api.Mcp.Admin;

/// <summary>
/// MCP tools for administrators. Every method first checks the "admin" scope on the current HTTP
/// request and returns that error string in place of a result, so the tool never throws on a
/// missing scope.
/// </summary>
[McpServerToolType]
public sealed class StatsImportExportMcpTools
{
    private readonly IInsightService _insightService;
    private readonly IEpisodeService _episodeService;
    private readonly IReindexService _reindex;
    /// <summary>
    /// Gives the tools the current HTTP request, which the scope guard reads.
    /// </summary>
    private readonly IHttpContextAccessor _http;

    public StatsImportExportMcpTools(
        IInsightService insightService,
        IEpisodeService episodeService,
        IReindexService reindex,
        IHttpContextAccessor http)
    {
        _insightService = insightService;
        _episodeService = episodeService;
        _reindex = reindex;
        _http = http;
    }

    [McpServerTool(Name = "get_stats"), Description("Retrieve system statistics: episode count, insight count, proposed vs validated, top tags, most-used insights.")]
    public async Task<string> GetStatsAsync(CancellationToken ct = default)
    {
        // Any non-null string from the guard ends the call here and becomes the tool's result, so
        // no service is touched.
        var scopeError = McpScopeGuard.Require(_http, "admin");
        if (scopeError is not null) return scopeError;

        var stats = await _insightService.GetStatsAsync(ct);
        // Anonymous objects fix the JSON key names and flatten TopTags and MostUsedInsights into
        // small objects with only the listed fields.
        return JsonSerializer.Serialize(new
        {
            totalEpisodes = stats.TotalEpisodes,
            totalInsights = stats.TotalInsights,
            proposedInsights = stats.ProposedInsights,
            validatedInsights = stats.ValidatedInsights,
            fadingInsights = stats.FadingInsights,
            invalidatedInsights = stats.InvalidatedInsights,
            topTags = stats.TopTags.Select(t => new { tag = t.Tag, count = t.EpisodeCount }),
            mostUsedInsights = stats.MostUsedInsights.Select(i => new { insightId = i.InsightId, situation = i.SituationPattern, accessCount = i.AccessCount })
        });
    }

    [McpServerTool(Name = "export"), Description("Export episodes and/or insights as JSON.")]
    public async Task<string> ExportAsync(
        [Description("Include episodes in export (default: true)")] bool episodes = true,
        [Description("Include insights in export (default: true)")] bool insights = true,
        CancellationToken ct = default)
    {
        var scopeError = McpScopeGuard.Require(_http, "admin");
        if (scopeError is not null) return scopeError;

        // exportedAt is always present. The episodes and insights keys are added only when their
        // flags are true, so passing false leaves the key out rather than sending an empty array.
        var result = new Dictionary<string, object?>
        {
            ["exportedAt"] = DateTime.UtcNow
        };

        if (episodes)
        {
            // Passes int.MaxValue as the page size so that a single page can hold every episode,
            // and discards the total count in the returned tuple.
            var (episodeList, _) = await _episodeService.ListAsync(
                new EpisodeListFilter(PageSize: int.MaxValue), ct);
            // Enum names go out lowercased, so Autonomous is written as "autonomous". ImportAsync
            // parses them ignoring case, which lets exported JSON be fed back in.
            result["episodes"] = episodeList.Select(e => new
            {
                id = e.Id,
                clientSystemName = e.ClientSystemName,
                situation = e.Situation,
                decisionChosenOption = e.DecisionChosenOption,
                decisionReasoning = e.DecisionReasoning,
                escalationType = e.EscalationType.ToString().ToLower(),
                quality = e.Quality.ToString().ToLower(),
                tags = e.EpisodeTags.Select(et => et.Tag.Value),
                createdAt = e.CreatedAt
            }).ToList();
        }

        if (insights)
        {
            // Uses the same single maximal page as the episode export and also drops the total
            // count.
            var (insightList, _) = await _insightService.ListAsync(
                new InsightListFilter(PageSize: int.MaxValue), ct);
            result["insights"] = insightList.Select(i => new
            {
                id = i.Id,
                category = i.Category.ToString().ToLower(),
                situationPattern = i.SituationPattern,
                recommendation = i.Recommendation,
                confidence = i.Confidence,
                relevanceScore = i.RelevanceScore,
                status = i.Status.ToString().ToLower(),
                tags = i.InsightTags.Select(it => it.Tag.Value),
                createdAt = i.CreatedAt
            }).ToList();
        }

        return JsonSerializer.Serialize(result);
    }

    [McpServerTool(Name = "import"), Description("Import episodes and/or insights from a JSON payload.")]
    public async Task<string> ImportAsync(
        [Description("JSON array of episodes to import (optional)")] string? episodesJson = null,
        [Description("JSON array of insights to import (optional)")] string? insightsJson = null,
        CancellationToken ct = default)
    {
        var scopeError = McpScopeGuard.Require(_http, "admin");
        if (scopeError is not null) return scopeError;

        // Each counter is incremented only after its submit or create call returns, and the
        // counters feed the final summary.
        var episodeCount = 0;
        var insightCount = 0;

        // A null or empty string skips the episode section, leaving its count at zero.
        if (!string.IsNullOrEmpty(episodesJson))
        {
            try
            {
                // The payload must be a JSON array. A literal null becomes an empty list, and any
                // other shape throws into the catch below.
                var episodes = JsonSerializer.Deserialize<List<JsonElement>>(episodesJson) ?? [];
                foreach (var episodeElement in episodes)
                {
                    // GetProperty throws when a required key is missing, which aborts the batch
                    // through the catch. A JSON null value instead falls back to "import" here and
                    // to an empty string for the next three fields.
                    var clientSystemName = episodeElement.GetProperty("clientSystemName").GetString() ?? "import";
                    var situation = episodeElement.GetProperty("situation").GetString() ?? "";
                    var decisionChosenOption = episodeElement.GetProperty("decisionChosenOption").GetString() ?? "";
                    var decisionReasoning = episodeElement.GetProperty("decisionReasoning").GetString() ?? "";
                    // escalationType is optional. A missing or null value gives "autonomous", and
                    // an unrecognized name also ends up as Autonomous through the TryParse
                    // fallback below.
                    var escalationTypeStr = episodeElement.TryGetProperty("escalationType", out var et) ? et.GetString() ?? "autonomous" : "autonomous";
                    // When present, tags must be an array. Null and empty entries are dropped, so
                    // ["a", "", null] yields ["a"].
                    var tags = episodeElement.TryGetProperty("tags", out var tg) ? tg.EnumerateArray().Select(t => t.GetString() ?? "").Where(t => !string.IsNullOrEmpty(t)).ToList() : new List<string>();

                    if (!Enum.TryParse<EscalationType>(escalationTypeStr, true, out var escalationType))
                        escalationType = EscalationType.Autonomous;

                    // Every client, workflow, agent, options and debate-trace argument is passed
                    // as null, so only the fields that export writes are restored. The payload's
                    // id and createdAt are never read.
                    await _episodeService.SubmitAsync(new SubmitEpisodeCommand(
                        clientSystemName, null, null, null, null, null, null, null, null, null,
                        situation, null,
                        decisionChosenOption, decisionReasoning,
                        escalationType, null,
                        tags), ct);
                    episodeCount++;
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop partway through. Episodes submitted before it stay
                // submitted, insights are not attempted, and the count so far is not returned.
                return JsonSerializer.Serialize(new { error = $"Failed to import episodes: {ex.Message}" });
            }
        }

        if (!string.IsNullOrEmpty(insightsJson))
        {
            try
            {
                var insightElements = JsonSerializer.Deserialize<List<JsonElement>>(insightsJson) ?? [];
                foreach (var insightElement in insightElements)
                {
                    // category is optional. A missing, null or unparseable value becomes
                    // Operational.
                    var categoryStr = insightElement.TryGetProperty("category", out var cat) ? cat.GetString() ?? "operational" : "operational";
                    if (!Enum.TryParse<InsightCategory>(categoryStr, true, out var category))
                        category = InsightCategory.Operational;

                    var tags = insightElement.TryGetProperty("tags", out var tg) ? tg.EnumerateArray().Select(t => t.GetString() ?? "").Where(t => !string.IsNullOrEmpty(t)).ToList() : new List<string>();

                    // situationPattern and recommendation are required keys. confidence falls back
                    // to 0.8 when absent and must be numeric when present, and "import" is passed
                    // as the last command argument.
                    await _insightService.CreateAsync(new CreateInsightCommand(
                        category, insightElement.GetProperty("situationPattern").GetString() ?? "",
                        insightElement.GetProperty("recommendation").GetString() ?? "",
                        insightElement.TryGetProperty("confidence", out var conf) ? conf.GetSingle() : 0.8f,
                        tags,
                        "import"), ct);
                    insightCount++;
                }
            }
            catch (Exception ex)
            {
                // Returns only the error, so a successful episode count from the section above is
                // not reported even though those episodes were stored.
                return JsonSerializer.Serialize(new { error = $"Failed to import insights: {ex.Message}" });
            }
        }

        // Example: two episodes and no insightsJson give {"imported":{"episodes":2,"insights":0}}.
        return JsonSerializer.Serialize(new { imported = new { episodes = episodeCount, insights = insightCount } });
    }

    [McpServerTool(Name = "reindex_embeddings"), Description("Generate and store embeddings for every episode and insight that is missing one. Use this after enabling Llm.Enabled or when switching embedding providers. Pass force=true to recompute ALL embeddings (e.g. after changing the embedding text source or re-distilling). Requires Llm.Enabled = true and a valid EmbeddingApiKey in configuration. Safe to call multiple times.")]
    public async Task<string> ReindexEmbeddingsAsync(
        [Description("Recompute ALL embeddings, not only missing ones (default: false)")] bool force = false,
        CancellationToken ct = default)
    {
        var scopeError = McpScopeGuard.Require(_http, "admin");
        if (scopeError is not null) return scopeError;

        // The force flag is passed straight through, and the reindex service decides which items
        // are recomputed.
        var result = await _reindex.ReindexAsync(force, ct);

        // A non-null ErrorMessage replaces the whole answer with an error object and drops any
        // counts. Otherwise the counts, the errors value and the duration are returned together.
        if (result.ErrorMessage is not null)
            return JsonSerializer.Serialize(new { error = result.ErrorMessage });

        return JsonSerializer.Serialize(new
        {
            episodesIndexed = result.EpisodesIndexed,
            insightsIndexed = result.InsightsIndexed,
            errors = result.Errors,
            durationMs = result.DurationMs
        });
    }
}
