/*
 * Manages insight records on the shared IOghamDb context: filtered paged listing, detail loading,
 * creation, validation, invalidation, editing, deletion, episode linking and aggregate statistics.
 * Create, validate, invalidate and update each add an audit log entry that is committed by the
 * same SaveChangesAsync call as the change itself. Tag strings pass through ResolveTagsAsync,
 * which normalizes them and queues any new Tag rows on the context so that the caller's save
 * persists them. RecalculateRelevanceScoreAsync only sets fields, so a SaveChangesAsync call must
 * follow it.
 */
using Ogham.Application.Commands;
using Ogham.Application.Configuration;
using Ogham.Application.Interfaces;
using Ogham.Application.Queries;
using Ogham.Application.Results;
using Ogham.Domain.Entities;
using Ogham.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Ogham.Application.Services;

public sealed class InsightService : IInsightService
{
    private readonly IOghamDb _db;
    /// <summary>
    /// Supplies the decay half-life and the fading threshold used when relevance is recalculated.
    /// </summary>
    private readonly OghamConfig _config;

    public InsightService(IOghamDb db, OghamConfig config)
    {
        _db = db;
        _config = config;
    }

    /// <summary>
    /// Filters combine with AND, and a null or empty status or tag list, or a null category,
    /// applies no filter. Page is 1-based: Page 3 with PageSize 20 skips 40 rows and takes 20.
    /// </summary>
    public async Task<(List<Insight> Items, int Total)> ListAsync(InsightListFilter filter, CancellationToken ct = default)
    {
        var query = _db.Insights
            .Include(i => i.InsightTags).ThenInclude(it => it.Tag)
            .Include(i => i.EpisodeInsights)
            .AsQueryable();

        if (filter.Status?.Count > 0)
            query = query.Where(i => filter.Status.Contains(i.Status));

        if (filter.Tags?.Count > 0)
        {
            // Filter tags are lowercased because ResolveTagsAsync stores tag values in lowercase.
            // An insight matches if it carries any one of the given tags.
            var lowerTags = filter.Tags.Select(t => t.ToLower()).ToList();
            query = query.Where(i => i.InsightTags.Any(it => lowerTags.Contains(it.Tag.Value)));
        }

        if (filter.Category is not null)
            query = query.Where(i => i.Category == filter.Category.Value);

        // Counted on the filtered query before paging, so Total covers every match and not just
        // the returned page.
        var totalCount = await query.CountAsync(ct);

        var items = await query
            .OrderByDescending(i => i.CreatedAt)
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToListAsync(ct);

        return (items, totalCount);
    }

    /// <summary>
    /// Returns null when no insight has the id. Audit logs are loaded newest first through the
    /// ordered include.
    /// </summary>
    public async Task<Insight?> GetAsync(Guid insightId, CancellationToken ct = default)
    {
        return await _db.Insights
            .Include(i => i.InsightTags).ThenInclude(it => it.Tag)
            .Include(i => i.AuditLogs.OrderByDescending(a => a.OccurredAt))
            .Include(i => i.UsageFeedbacks)
            .Include(i => i.EpisodeInsights).ThenInclude(ei => ei.Episode)
            .FirstOrDefaultAsync(i => i.Id == insightId, ct);
    }

    public async Task<Insight> CreateAsync(CreateInsightCommand command, CancellationToken ct = default)
    {
        // Tags are resolved first so that new Tag rows already have client-generated Ids that the
        // link rows can reference before anything is saved.
        var tags = await ResolveTagsAsync(command.Tags, ct);

        // New insights start with full relevance and Validated status, and their confidence is
        // clamped to the range 0 to 1.
        var insight = new Insight
        {
            Id = Guid.NewGuid(),
            Category = command.Category,
            SituationPattern = command.SituationPattern,
            Recommendation = command.Recommendation,
            Confidence = Math.Clamp(command.Confidence, 0f, 1f),
            RelevanceScore = 1f,
            Status = InsightStatus.Validated,
            AccessCount = 0,
            CreatedAt = DateTime.UtcNow
        };

        foreach (var tag in tags)
        {
            insight.InsightTags.Add(new InsightTag
            {
                InsightId = insight.Id,
                TagId = tag.Id
            });
        }

        var auditLog = new InsightAuditLog
        {
            Id = Guid.NewGuid(),
            InsightId = insight.Id,
            Action = AuditAction.Created,
            Actor = command.Actor,
            OccurredAt = DateTime.UtcNow
        };

        // One save commits the insight, its tag links, any new tags and the Created log entry
        // together.
        _db.Insights.Add(insight);
        _db.InsightAuditLogs.Add(auditLog);
        await _db.SaveChangesAsync(ct);

        return insight;
    }

    /// <summary>
    /// Returns null when the insight is missing. Otherwise it raises confidence by 0.15 with a cap
    /// at 1, so 0.5 becomes 0.65 and 0.9 becomes 1.0. It then recomputes relevance and logs the
    /// call.
    /// </summary>
    public async Task<Insight?> ValidateAsync(Guid insightId, ValidateInsightCommand command, CancellationToken ct = default)
    {
        var insight = await _db.Insights
            .Include(i => i.InsightTags).ThenInclude(it => it.Tag)
            .Include(i => i.UsageFeedbacks)
            .Include(i => i.EpisodeInsights)
            .FirstOrDefaultAsync(i => i.Id == insightId, ct);

        if (insight is null) return null;

        var action = AuditAction.Validated;

        // A non-blank corrected recommendation replaces the text, and the call is logged as
        // Corrected instead of Validated.
        if (!string.IsNullOrWhiteSpace(command.CorrectedRecommendation))
        {
            insight.Recommendation = command.CorrectedRecommendation;
            action = AuditAction.Corrected;
        }

        // Validation always makes the insight Validated before the score is recomputed, so it can
        // drop straight to Fading again in the same call if the new score is below the threshold.
        insight.Status = InsightStatus.Validated;
        insight.Confidence = Math.Clamp(insight.Confidence + 0.15f, 0f, 1f);

        // Runs before the save because it only changes the score and status in memory.
        await RecalculateRelevanceScoreAsync(insight, ct);

        var auditLog = new InsightAuditLog
        {
            Id = Guid.NewGuid(),
            InsightId = insight.Id,
            Action = action,
            Actor = command.Actor,
            OccurredAt = DateTime.UtcNow
        };

        _db.InsightAuditLogs.Add(auditLog);
        await _db.SaveChangesAsync(ct);
        return insight;
    }

    /// <summary>
    /// Returns null when the insight is missing. The caller's comment is stored on the Invalidated
    /// log entry.
    /// </summary>
    public async Task<Insight?> InvalidateAsync(Guid insightId, InvalidateInsightCommand command, CancellationToken ct = default)
    {
        // Tags and source links are loaded for the answer; invalidation only changes the status and
        // adds a log entry.
        var insight = await _db.Insights.Include(i => i.InsightTags).ThenInclude(it => it.Tag)
            .Include(i => i.EpisodeInsights).FirstOrDefaultAsync(i => i.Id == insightId, ct);
        if (insight is null) return null;

        // Relevance is not recomputed here, and later recalculation leaves Invalidated unchanged.
        insight.Status = InsightStatus.Invalidated;

        var auditLog = new InsightAuditLog
        {
            Id = Guid.NewGuid(),
            InsightId = insight.Id,
            Action = AuditAction.Invalidated,
            Actor = command.Actor,
            Comment = command.Comment,
            OccurredAt = DateTime.UtcNow
        };

        _db.InsightAuditLogs.Add(auditLog);
        await _db.SaveChangesAsync(ct);
        return insight;
    }

    /// <summary>
    /// Works on an insight that the context is already tracking and leaves it modified but unsaved.
    /// </summary>
    public async Task RecalculateRelevanceScoreAsync(Insight insight, CancellationToken ct = default)
    {
        // Tags are read from the database rather than from the loaded navigations, so tag links
        // that were added but not yet saved are not seen here. Feedback is read from the database
        // together with rows added but not yet saved, so a rating being submitted counts.
        var tags = await _db.InsightTags
            .Where(it => it.InsightId == insight.Id)
            .Include(it => it.Tag)
            .Select(it => it.Tag)
            .ToListAsync(ct);

        await _db.InsightUsageFeedbacks
            .Where(f => f.InsightId == insight.Id)
            .LoadAsync(ct);
        var feedbacks = _db.InsightUsageFeedbacks.Local.Where(f => f.InsightId == insight.Id).ToList();

        // The half-life setting from configuration controls how the calculator decays the score.
        insight.RelevanceScore = RelevanceScoreCalculator.Calculate(
            insight, tags, feedbacks, _config.Decay.DefaultHalfLifeDays);

        // Only Validated and Fading move between each other here; Proposed and Invalidated keep
        // their status whatever the score. A score exactly at the threshold counts as Validated,
        // so an insight that drops below it and comes back up to it returns to Validated.
        if (insight.Status == InsightStatus.Validated && insight.RelevanceScore < _config.Decay.FadingThreshold)
            insight.Status = InsightStatus.Fading;
        else if (insight.Status == InsightStatus.Fading && insight.RelevanceScore >= _config.Decay.FadingThreshold)
            insight.Status = InsightStatus.Validated;
    }

    /// <summary>
    /// Reads counts in separate queries, so the figures are not taken from one consistent snapshot.
    /// </summary>
    public async Task<StatsResult> GetStatsAsync(CancellationToken ct = default)
    {
        var totalEpisodes = await _db.Episodes.CountAsync(ct);

        var statusCounts = await _db.Insights
            .GroupBy(i => i.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        // Statuses with no insights produce no group, so each count falls back to 0, and the total
        // is the sum of the groups that are present.
        var totalInsights = statusCounts.Sum(x => x.Count);
        var proposed = statusCounts.FirstOrDefault(x => x.Status == InsightStatus.Proposed)?.Count ?? 0;
        var validated = statusCounts.FirstOrDefault(x => x.Status == InsightStatus.Validated)?.Count ?? 0;
        var fading = statusCounts.FirstOrDefault(x => x.Status == InsightStatus.Fading)?.Count ?? 0;
        var invalidated = statusCounts.FirstOrDefault(x => x.Status == InsightStatus.Invalidated)?.Count ?? 0;

        // Top tags are counted over episode tag links, not insight tags, and the ten most used are
        // kept.
        var topTags = await _db.EpisodeTags
            .GroupBy(et => et.Tag.Value)
            .OrderByDescending(g => g.Count())
            .Take(10)
            .Select(g => new TagUsage(g.Key, g.Count()))
            .ToListAsync(ct);

        // Invalidated insights are left out of the usage ranking, which takes the ten with the
        // highest AccessCount.
        var topInsightsUsage = await _db.Insights
            .Where(i => i.Status != InsightStatus.Invalidated)
            .OrderByDescending(i => i.AccessCount)
            .Take(10)
            .Select(i => new InsightUsage(i.Id, i.SituationPattern, i.AccessCount))
            .ToListAsync(ct);

        return new StatsResult(totalEpisodes, totalInsights, proposed, validated, fading, invalidated, topTags, topInsightsUsage);
    }

    /// <summary>
    /// Throws KeyNotFoundException for a missing insight, whereas the other lookups here return
    /// null or false. Input ids are deduplicated first, so ids [a, a, b], where a is already linked
    /// and b does not exist, give (0, 1, 1).
    /// </summary>
    public async Task<(int Linked, int AlreadyLinked, int NotFound)> LinkEpisodesAsync(
        Guid insightId, IEnumerable<Guid> episodeIds, CancellationToken ct = default)
    {
        var insight = await _db.Insights
            .Include(i => i.EpisodeInsights)
            .FirstOrDefaultAsync(i => i.Id == insightId, ct)
            ?? throw new KeyNotFoundException($"Insight {insightId} not found.");

        var ids = episodeIds.Distinct().ToList();
        var existingIds = await _db.Episodes
            .Where(e => ids.Contains(e.Id))
            .Select(e => e.Id)
            .ToListAsync(ct);

        var alreadyLinked = insight.EpisodeInsights
            .Select(ei => ei.EpisodeId)
            .ToHashSet();

        var linked = 0;
        var alreadyLinkedCount = 0;
        var notFound = 0;

        foreach (var episodeId in ids)
        {
            // Existence is checked before the link check, so an unknown id always counts as
            // NotFound.
            if (!existingIds.Contains(episodeId))
            {
                notFound++;
                continue;
            }

            if (alreadyLinked.Contains(episodeId))
            {
                alreadyLinkedCount++;
                continue;
            }

            _db.EpisodeInsights.Add(new EpisodeInsight
            {
                EpisodeId = episodeId,
                InsightId = insightId
            });
            linked++;
        }

        // The database is only written when at least one new link was added.
        if (linked > 0)
            await _db.SaveChangesAsync(ct);

        return (linked, alreadyLinkedCount, notFound);
    }

    /// <summary>
    /// Returns false when the insight and episode are not linked, and otherwise removes only the
    /// link row.
    /// </summary>
    public async Task<bool> UnlinkEpisodeAsync(Guid insightId, Guid episodeId, CancellationToken ct = default)
    {
        var link = await _db.EpisodeInsights
            .FirstOrDefaultAsync(ei => ei.InsightId == insightId && ei.EpisodeId == episodeId, ct);

        if (link is null) return false;

        _db.EpisodeInsights.Remove(link);
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Replaces category, texts, confidence and the whole tag set, and logs the change as
    /// Corrected. Status, relevance score and access count are left as they were.
    /// </summary>
    public async Task<Insight?> UpdateAsync(Guid insightId, UpdateInsightCommand command, CancellationToken ct = default)
    {
        var insight = await _db.Insights
            .Include(i => i.InsightTags).ThenInclude(it => it.Tag)
            .FirstOrDefaultAsync(i => i.Id == insightId, ct);

        if (insight is null) return null;

        insight.Category = command.Category;
        insight.SituationPattern = command.SituationPattern;
        insight.Recommendation = command.Recommendation;
        insight.Confidence = Math.Clamp(command.Confidence, 0f, 1f);

        // Existing tag links are marked for deletion and links for the newly resolved tags are
        // added, and the single save applies both.
        _db.InsightTags.RemoveRange(insight.InsightTags);
        var tags = await ResolveTagsAsync(command.Tags, ct);
        foreach (var tag in tags)
            _db.InsightTags.Add(new InsightTag { InsightId = insight.Id, TagId = tag.Id });

        _db.InsightAuditLogs.Add(new InsightAuditLog
        {
            Id = Guid.NewGuid(),
            InsightId = insight.Id,
            Action = AuditAction.Corrected,
            Actor = command.Actor,
            OccurredAt = DateTime.UtcNow
        });

        await _db.SaveChangesAsync(ct);
        return insight;
    }

    /// <summary>
    /// Dependent tag links, episode links, audit logs and feedback rows are removed explicitly
    /// along with the insight, so one save deletes them all. Tag rows themselves are kept. Returns
    /// false when the insight is missing.
    /// </summary>
    public async Task<bool> DeleteAsync(Guid insightId, CancellationToken ct = default)
    {
        var insight = await _db.Insights
            .Include(i => i.InsightTags)
            .Include(i => i.EpisodeInsights)
            .Include(i => i.AuditLogs)
            .Include(i => i.UsageFeedbacks)
            .FirstOrDefaultAsync(i => i.Id == insightId, ct);

        if (insight is null) return false;

        _db.InsightTags.RemoveRange(insight.InsightTags);
        _db.EpisodeInsights.RemoveRange(insight.EpisodeInsights);
        _db.InsightAuditLogs.RemoveRange(insight.AuditLogs);
        _db.InsightUsageFeedbacks.RemoveRange(insight.UsageFeedbacks);
        _db.Insights.Remove(insight);

        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Lowercases, trims and deduplicates the input, dropping blanks, so [" Foo", "foo", ""]
    /// becomes ["foo"]. An empty result returns without querying the database.
    /// </summary>
    private async Task<List<Tag>> ResolveTagsAsync(List<string> tagValues, CancellationToken ct)
    {
        var normalized = tagValues
            .Select(t => t.ToLower().Trim())
            .Where(t => !string.IsNullOrEmpty(t))
            .Distinct()
            .ToList();

        if (normalized.Count == 0) return [];

        var existing = await _db.Tags
            .Where(t => normalized.Contains(t.Value))
            .ToListAsync(ct);

        var existingValues = existing.Select(t => t.Value).ToHashSet();
        var missing = normalized.Where(v => !existingValues.Contains(v)).ToList();

        // Missing tags are added to the context but not saved here; the caller's save persists
        // them. The returned list holds existing tags first, then the new ones.
        foreach (var value in missing)
        {
            var tag = new Tag { Id = Guid.NewGuid(), Value = value };
            _db.Tags.Add(tag);
            existing.Add(tag);
        }

        return existing;
    }
}
