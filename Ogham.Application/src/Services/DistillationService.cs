/*
 * Builds insights from recorded decision episodes and can queue episodes to be distilled again.
 * QueueRedistillAsync clears an episode's insight links and marks it Pending. DistillAsync embeds
 * the episode and searches the insights that are not invalidated. A close match is reinforced;
 * otherwise the model's JSON reply is parsed and each item goes through
 * PersistDistilledInsightAsync. Each item there is embedded and searched again before a new
 * insight is added. Every change stays in the change tracker until a single SaveChangesAsync runs
 * at the end of the call.
 */
using Microsoft.EntityFrameworkCore;
using Ogham.Application.Configuration;
using Ogham.Application.Interfaces;
using Ogham.Domain.Entities;
using Ogham.Domain.Enums;
using System.Text.Json;

namespace Ogham.Application.Services;

/// <summary>
/// Turns an episode into insights: an episode close to an existing non-invalidated insight is linked
/// to it, and otherwise the text model proposes new ones. Nothing is persisted until the final
/// SaveChangesAsync of DistillAsync.
/// </summary>
public sealed class DistillationService : IDistillationService
{
    private readonly IOghamDb _db;
    private readonly ILlmClient _llm;
    private readonly IEmbeddingClient _embedder;
    private readonly IInsightService _insightService;
    private readonly OghamConfig _config;

    public DistillationService(
        IOghamDb db,
        ILlmClient llm,
        IEmbeddingClient embedder,
        IInsightService insightService,
        OghamConfig config)
    {
        _db = db;
        _llm = llm;
        _embedder = embedder;
        _insightService = insightService;
        _config = config;
    }

    /// <summary>
    /// A null episodeIds selects every episode, while an empty list selects none and returns 0.
    /// Only the EpisodeInsight links are removed; the insights they pointed to are kept.
    /// </summary>
    public async Task<int> QueueRedistillAsync(
        IEnumerable<Guid>? episodeIds,
        CancellationToken ct = default)
    {
        var query = _db.Episodes.AsQueryable();

        if (episodeIds is not null)
        {
            // The ids are copied into a list so that the Contains inside the query has a concrete
            // collection to translate.
            var ids = episodeIds.ToList();
            query = query.Where(e => ids.Contains(e.Id));
        }

        var episodes = await query.ToListAsync(ct);
        // Tracked copies may be stale, so Pending is written against the stored status.
        foreach (var episode in episodes)
            await _db.Episodes.Entry(episode).ReloadAsync(ct);
        // The ids are taken from the episodes that were actually loaded, so ids with no matching
        // episode do not take part in the link cleanup or in the count.
        var queued = episodes.Select(e => e.Id).ToList();

        var oldLinks = await _db.EpisodeInsights
            .Where(ei => queued.Contains(ei.EpisodeId))
            .ToListAsync(ct);

        // Removing the old links first means a later distillation starts with no links for these
        // episodes, so a merge will not see a leftover link and skip itself.
        _db.EpisodeInsights.RemoveRange(oldLinks);

        foreach (var episode in episodes)
            episode.DistillationStatus = DistillationStatus.Pending;

        // Link removal and the status change are saved together, so either both persist or neither
        // does.
        await _db.SaveChangesAsync(ct);
        return episodes.Count;
    }

    public async Task DistillAsync(Episode episode, CancellationToken ct = default)
    {
        // The Situation, chosen option and reasoning are joined with newlines, and blank parts are
        // left out.
        var text = EmbeddingText.ForEpisode(episode);
        var embedding = await _embedder.EmbedAsync(text, ct);
        // An empty vector ends the call before any change is made or saved, so the episode keeps
        // its old embedding and its current status.
        if (embedding.Length == 0) return;

        episode.Embedding = embedding;

        // Only Complete episodes go on to produce insights; any other quality just stores
        // the new embedding.
        if (episode.Quality != EpisodeQuality.Complete)
        {
            await _db.SaveChangesAsync(ct);
            return;
        }

        // Tags are loaded only for Complete episodes, because only the prompt and the new insight
        // links use them.
        var episodeTags = await _db.EpisodeTags
            .Where(et => et.EpisodeId == episode.Id)
            .Include(et => et.Tag)
            .Select(et => et.Tag)
            .ToListAsync(ct);

        // This is a deferred query and is not run here. The post-generation dedup search reuses
        // it, so invalidated insights never absorb a merge.
        var candidates = _db.Insights
            .Include(i => i.InsightTags)
                .ThenInclude(it => it.Tag)
            .Include(i => i.UsageFeedbacks)
            .Where(i => i.Status != InsightStatus.Invalidated);

        // The threshold comes from configuration, and the remaining arguments are passed as
        // literals; only the first result is read below.
        var similar = await _db.FindSimilarInsightsAsync(
            embedding,
            episode.Situation,
            candidates,
            _config.Distillation.DeduplicationThreshold,
            1f,
            0f,
            false,
            1,
            ct);

        if (similar.Count > 0)
        {
            var existingInsight = similar[0].Item;
            _db.EpisodeInsights.Add(new EpisodeInsight
            {
                EpisodeId = episode.Id,
                InsightId = existingInsight.Id,
            });

            // The confidence rises by 0.05 and is capped at 1, so 0.98 becomes 1.0 and 0.5 becomes
            // 0.55.
            existingInsight.Confidence = Math.Clamp(existingInsight.Confidence + 0.05f, 0f, 1f);

            // Recompute RelevanceScore immediately
            await _insightService.RecalculateRelevanceScoreAsync(existingInsight, ct);

            _db.InsightAuditLogs.Add(new InsightAuditLog
            {
                Id = Guid.NewGuid(),
                InsightId = existingInsight.Id,
                Action = AuditAction.EpisodeAdded,
                Actor = "system",
                Comment = $"Episode {episode.Id} confirmed this insight.",
                OccurredAt = DateTime.UtcNow,
            });
        }
        else
        {
            // When no match is found, the model gets the full episode text and its tags in the
            // prompt.
            var prompt = BuildDistillationPrompt(episode, episodeTags);
            var llmOutput = await _llm.CompleteAsync(prompt, ct);
            // A blank reply adds nothing, but the final save still runs and stores the new episode
            // embedding.
            if (!string.IsNullOrWhiteSpace(llmOutput))
            {
                var parsedList = ParseLlmResponse(llmOutput);
                foreach (var parsed in parsedList)
                {
                    // Each item is awaited in turn, so a link added for one item is already in the
                    // tracker's Local set when the next item checks for duplicates.
                    await PersistDistilledInsightAsync(episode, episodeTags, candidates, parsed, ct);
                }
            }
        }

        // A single save commits the embedding, links, confidence changes, new insights and audit
        // entries together.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Merges into the nearest existing insight when the generated text's own vector is within the
    /// threshold. Otherwise it adds a Proposed insight linked to the episode and to its tags.
    /// </summary>
    private async Task PersistDistilledInsightAsync(
        Episode episode,
        List<Tag> episodeTags,
        IQueryable<Insight> candidates,
        ParsedInsight parsed,
        CancellationToken ct)
    {
        // A new insight starts at confidence 0.3 and relevance 1.0 with the Proposed status, and
        // it is only added to the context if no near duplicate is found.
        var insight = new Insight
        {
            Id = Guid.NewGuid(),
            Category = parsed.Category,
            SituationPattern = parsed.SituationPattern,
            Recommendation = parsed.Recommendation,
            // Concrete identifiers / format names / example values surfaced from the episode.
            // Folded into the embedding text. NOT abstracted.
            Keywords = parsed.Keywords,
            Confidence = 0.3f,
            RelevanceScore = 1.0f,
            Status = InsightStatus.Proposed,
            AccessCount = 0,
            CreatedAt = DateTime.UtcNow,
        };

        // The embedding uses the generated pattern, recommendation and keywords, not the episode
        // text, so a reworded duplicate of an existing insight can still be caught here.
        var insightEmbedding = await _embedder.EmbedAsync(EmbeddingText.ForInsight(insight), ct);
        if (insightEmbedding.Length > 0)
        {
            // Post-generation dedup against the generated insight's own embedding.
            var nearDuplicates = await _db.FindSimilarInsightsAsync(
                insightEmbedding,
                parsed.SituationPattern,
                candidates,
                _config.Distillation.DeduplicationThreshold,
                1f,
                0f,
                false,
                1,
                ct);

            if (nearDuplicates.Count > 0)
            {
                var existing = nearDuplicates[0].Item;
                // A sibling from the same reply may have merged into it already; it counts once.
                if (_db.EpisodeInsights.Local.Any(l => l.EpisodeId == episode.Id && l.InsightId == existing.Id)) return;
                _db.EpisodeInsights.Add(new EpisodeInsight
                {
                    EpisodeId = episode.Id,
                    InsightId = existing.Id,
                });
                existing.Confidence = Math.Clamp(existing.Confidence + 0.05f, 0f, 1f);

                await _insightService.RecalculateRelevanceScoreAsync(existing, ct);

                _db.InsightAuditLogs.Add(new InsightAuditLog
                {
                    Id = Guid.NewGuid(),
                    InsightId = existing.Id,
                    Action = AuditAction.EpisodeAdded,
                    Actor = "system",
                    Comment = $"Episode {episode.Id} merged into existing insight after post-generation deduplication.",
                    OccurredAt = DateTime.UtcNow,
                });
                // The new insight object is discarded after a merge and never reaches the context.
                return;
            }
        }

        // An empty embedding does not stop the insight from being created; it is stored with a
        // null vector and has not been deduplicated.
        insight.Embedding = insightEmbedding.Length > 0 ? insightEmbedding : null;

        // The new insight gets a link to each of the episode's tags; when the episode has no tags,
        // it gets no tag links.
        foreach (var tag in episodeTags)
        {
            insight.InsightTags.Add(new InsightTag
            {
                InsightId = insight.Id,
                TagId = tag.Id,
            });
        }

        _db.Insights.Add(insight);

        _db.EpisodeInsights.Add(new EpisodeInsight
        {
            EpisodeId = episode.Id,
            InsightId = insight.Id,
        });

        _db.InsightAuditLogs.Add(new InsightAuditLog
        {
            Id = Guid.NewGuid(),
            InsightId = insight.Id,
            Action = AuditAction.Created,
            Actor = "system",
            Comment = $"Distilled from episode {episode.Id}.",
            OccurredAt = DateTime.UtcNow,
        });
    }

    private static string BuildDistillationPrompt(Episode episode, List<Tag> tags)
    {
        // Tag values are joined with commas; when there are no tags, the prompt shows "none"
        // instead of an empty field.
        var tagList = tags.Count > 0 ? string.Join(", ", tags.Select(t => t.Value)) : "none";

        // The $$ raw string makes single braces literal, so the JSON template needs no escaping,
        // and only the doubled braces interpolate values.
        return $$"""
            You are analyzing a decision episode to extract generalized, reusable insight(s).

            EPISODE:
            Situation: {{episode.Situation}}
            Decision Made: {{episode.DecisionChosenOption}}
            Reasoning: {{episode.DecisionReasoning}}
            Domain Tags: {{tagList}}

            Extract the generalized insight(s) that apply to similar situations in the future.
            If the episode contains several DISTINCT decisions, return ONE insight PER decision.

            Guidance:
            - Generalize the situationPattern so it applies beyond this exact episode, BUT keep concrete
              domain vocabulary that a future query would actually use (do not strip identifiers, format
              names, or example values out of the recommendation).
            - Put the concrete terms (identifiers, format/tool names, example values) in "keywords" so the
              insight stays findable; these are NOT abstracted away.

            Respond with ONLY valid JSON (no markdown, no explanation): an ARRAY of one or more insights:
            [
              {
                "situationPattern": "Generalized description of when this insight applies",
                "recommendation": "Actionable advice, retaining concrete domain vocabulary",
                "category": "strategic|tactical|operational",
                "keywords": "comma-separated concrete terms / identifiers / example values (may be empty)"
              }
            ]

            Category:
            - strategic: high-level architectural or business decisions
            - tactical: process or methodology decisions
            - operational: day-to-day technical decisions
            """;
    }

    /// <summary>
    /// Keywords is null when the reply left the field out or made it blank; any other value is
    /// trimmed.
    /// </summary>
    public sealed record ParsedInsight(
        string SituationPattern,
        string Recommendation,
        InsightCategory Category,
        string? Keywords);

    /// <summary>
    /// Parses the distillation response into zero or more insights. Accepts a JSON array, a
    /// wrapping <c>{"insights": [...]}</c> object, or a single insight object (back-compat with the
    /// previous single-object shape). Malformed JSON yields the insights parsed before the failure.
    /// </summary>
    internal static List<ParsedInsight> ParseLlmResponse(string json)
    {
        var results = new List<ParsedInsight>();

        try
        {
            var cleaned = json.Trim();
            // This removes a Markdown code fence: "```json\n[...]\n```" loses its first line and
            // then everything from the last fence onward. If the reply has no newline, IndexOf
            // returns -1, the slice starts at 0, and the text is unchanged.
            if (cleaned.StartsWith("```"))
                cleaned = cleaned[(cleaned.IndexOf('\n') + 1)..];
            if (cleaned.EndsWith("```"))
                cleaned = cleaned[..cleaned.LastIndexOf("```")];

            using var doc = JsonDocument.Parse(cleaned.Trim());
            var root = doc.RootElement;

            IEnumerable<JsonElement> items;
            // Any other root, such as an object without an "insights" array, is treated as one
            // item, and a non-object root is then dropped by ParseSingle.
            if (root.ValueKind == JsonValueKind.Array)
                items = root.EnumerateArray();
            else if (root.ValueKind == JsonValueKind.Object
                     && root.TryGetProperty("insights", out var arr)
                     && arr.ValueKind == JsonValueKind.Array)
                items = arr.EnumerateArray();
            else
                items = [root];

            foreach (var item in items)
            {
                // GetString throws on a property that is not a string, and the catch then ends the
                // loop, so only items parsed before that one are returned.
                var parsed = ParseSingle(item);
                if (parsed is not null)
                    results.Add(parsed);
            }
        }
        catch
        {
        }

        // If parsing fails, whatever was gathered so far is returned, possibly an empty list, and
        // no exception reaches the caller.
        return results;
    }

    private static ParsedInsight? ParseSingle(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object)
            return null;

        var situationPattern = el.TryGetProperty("situationPattern", out var sp) ? sp.GetString() ?? "" : "";
        var recommendation = el.TryGetProperty("recommendation", out var rec) ? rec.GetString() ?? "" : "";
        var categoryStr = el.TryGetProperty("category", out var cat) ? cat.GetString() ?? "" : "";
        var keywords = el.TryGetProperty("keywords", out var kw) ? kw.GetString() : null;

        // Items without a situation pattern or a recommendation are skipped, so a reply of empty
        // objects yields an empty list.
        if (string.IsNullOrWhiteSpace(situationPattern) || string.IsNullOrWhiteSpace(recommendation))
            return null;

        // The match ignores case, and a missing or unknown category becomes Operational, so
        // "Strategic" maps to Strategic and "ops" to Operational.
        var category = categoryStr.ToLower() switch
        {
            "strategic" => InsightCategory.Strategic,
            "tactical" => InsightCategory.Tactical,
            _ => InsightCategory.Operational,
        };

        return new ParsedInsight(situationPattern, recommendation, category,
            string.IsNullOrWhiteSpace(keywords) ? null : keywords.Trim());
    }
}
