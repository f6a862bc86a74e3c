/*
 * Records decision episodes from client systems and keeps them current. Submission turns tag
 * strings into Tag rows, grades the episode Complete or Incomplete, and saves it as Pending
 * distillation. Other methods record outcomes, edit content, list with filters and paging, read
 * insight sources, or delete an episode with its tag and insight links. ResolveTagsAsync serves
 * both submit and update. It adds new Tag entities to the context without saving them, so they
 * persist only through the caller's following SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using Ogham.Application.Commands;
using Ogham.Application.Interfaces;
using Ogham.Application.Queries;
using Ogham.Application.Results;
using Ogham.Domain.Entities;
using Ogham.Domain.Enums;

namespace Ogham.Application.Services;

public sealed class EpisodeService : IEpisodeService
{
    /// <summary>
    /// Shared by every method. Each writing method ends with a single SaveChangesAsync, so tags,
    /// links and episode changes commit together.
    /// </summary>
    private readonly IOghamDb _db;

    public EpisodeService(IOghamDb db) { _db = db; }

    public async Task<SubmitEpisodeResult> SubmitAsync(
        SubmitEpisodeCommand command, CancellationToken ct = default)
    {
        // Tags are resolved before grading because quality depends on how many survive
        // normalization. For example, [" ", "Auth"] yields one tag "auth", so tagCount is 1.
        var tags = await ResolveTagsAsync(command.DomainTags, ct);
        var quality = DetermineQuality(command, tags.Count);

        var episode = new Episode
        {
            Id = Guid.NewGuid(),
            ClientSystemName = command.ClientSystemName,
            ClientSystemVersion = command.ClientSystemVersion,
            ClientInstanceId = command.ClientInstanceId,
            WorkflowType = command.WorkflowType,
            WorkflowGoal = command.WorkflowGoal,
            WorkflowPhase = command.WorkflowPhase,
            AgentId = command.AgentId,
            AgentType = command.AgentType,
            StepName = command.StepName,
            TaskDescription = command.TaskDescription,
            Situation = command.Situation,
            Options = command.Options,
            DecisionChosenOption = command.DecisionChosenOption,
            DecisionReasoning = command.DecisionReasoning,
            EscalationType = command.EscalationType,
            DebateTrace = command.DebateTrace,
            PatId = command.PatId,
            Quality = quality,
            DistillationStatus = DistillationStatus.Pending,
            CreatedAt = DateTime.UtcNow
        };

        // The join rows can use episode.Id before saving because the Guid is assigned in code
        // rather than by the database.
        foreach (var tag in tags)
        {
            episode.EpisodeTags.Add(new EpisodeTag
            {
                EpisodeId = episode.Id,
                TagId = tag.Id
            });
        }

        _db.Episodes.Add(episode);
        await _db.SaveChangesAsync(ct);

        return new SubmitEpisodeResult(episode.Id, quality);
    }

    public async Task<bool> UpdateOutcomeAsync(
        Guid episodeId, UpdateOutcomeCommand command, CancellationToken ct = default)
    {
        var episode = await _db.Episodes.FirstOrDefaultAsync(e => e.Id == episodeId, ct);
        // A false result tells the caller that no episode had this id and nothing was written.
        if (episode is null) return false;

        episode.OutcomeResult = command.OutcomeResult;
        episode.OutcomeDescription = command.OutcomeDescription;
        episode.OutcomeMetrics = command.OutcomeMetrics;
        // When the command gives no observation time, the current UTC time is recorded instead.
        episode.OutcomeObservedAt = command.OutcomeObservedAt ?? DateTime.UtcNow;

        await _db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<Episode?> GetAsync(Guid episodeId, CancellationToken ct = default)
    {
        return await _db.Episodes
            .Include(e => e.EpisodeTags).ThenInclude(et => et.Tag)
            .Include(e => e.EpisodeInsights)
            .FirstOrDefaultAsync(e => e.Id == episodeId, ct);
    }

    /// <summary>
    /// Total counts every match before paging, so callers can work out the number of pages from it
    /// and PageSize.
    /// </summary>
    public async Task<(List<Episode> Items, int Total)> ListAsync(
        EpisodeListFilter filter, CancellationToken ct = default)
    {
        var query = _db.Episodes
            .Include(e => e.EpisodeTags).ThenInclude(et => et.Tag)
            .Include(e => e.EpisodeInsights)
            .AsQueryable();

        if (filter.Tags?.Count > 0)
        {
            // Filter values are lowercased to match stored tag values, which ResolveTagsAsync
            // saves lowercased and trimmed. The filter values are not trimmed, so " auth" would
            // not match.
            var lowerTags = filter.Tags.Select(t => t.ToLower()).ToList();
            query = query.Where(e => e.EpisodeTags.Any(et => lowerTags.Contains(et.Tag.Value)));
        }

        if (filter.EscalationType.HasValue)
            query = query.Where(e => e.EscalationType == filter.EscalationType.Value);

        if (filter.Quality.HasValue)
            query = query.Where(e => e.Quality == filter.Quality.Value);

        if (filter.DistillationStatus.HasValue)
            query = query.Where(e => e.DistillationStatus == filter.DistillationStatus.Value);

        if (filter.FromDate.HasValue)
            query = query.Where(e => e.CreatedAt >= filter.FromDate.Value);

        if (filter.ToDate.HasValue)
            query = query.Where(e => e.CreatedAt <= filter.ToDate.Value);

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // Both the search term and the two fields are lowercased, giving a case-insensitive
            // substring match on ClientSystemName or Situation.
            var s = filter.Search.ToLower();
            query = query.Where(e =>
                e.ClientSystemName.ToLower().Contains(s) ||
                e.Situation.ToLower().Contains(s));
        }

        // Counting runs on the filtered query before ordering and paging, so it ignores Page and
        // PageSize.
        var total = await query.CountAsync(ct);

        // Page is 1-based. Page 3 with PageSize 20 skips 40 rows and takes the next 20, newest
        // first.
        var items = await query
            .OrderByDescending(e => e.CreatedAt)
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToListAsync(ct);

        return (items, total);
    }

    public async Task<List<Episode>> GetSourceEpisodesForInsightAsync(
        Guid insightId, CancellationToken ct = default)
    {
        // The query starts from the link table, so only episodes tied to this insight come back,
        // each with its tags loaded.
        return await _db.EpisodeInsights
            .Where(ei => ei.InsightId == insightId)
            .Include(ei => ei.Episode).ThenInclude(e => e.EpisodeTags).ThenInclude(et => et.Tag)
            .Select(ei => ei.Episode)
            .ToListAsync(ct);
    }

    public async Task<Episode?> UpdateAsync(
        Guid episodeId, UpdateEpisodeCommand command, CancellationToken ct = default)
    {
        var episode = await _db.Episodes
            .Include(e => e.EpisodeTags)
            .FirstOrDefaultAsync(e => e.Id == episodeId, ct);
        if (episode is null) return null;
        // A long-lived context may hold a copy the worker has since changed; compare with the
        // stored row.
        await _db.Episodes.Entry(episode).ReloadAsync(ct);

        // Only these four fields decide whether redistillation is needed. EscalationType and tags
        // are overwritten below but never reset DistillationStatus on their own.
        var changed = episode.ClientSystemName != command.ClientSystemName
            || episode.Situation != command.Situation
            || episode.DecisionChosenOption != command.DecisionChosenOption
            || episode.DecisionReasoning != command.DecisionReasoning;

        episode.ClientSystemName = command.ClientSystemName;
        episode.Situation = command.Situation;
        episode.DecisionChosenOption = command.DecisionChosenOption;
        episode.DecisionReasoning = command.DecisionReasoning;
        episode.EscalationType = command.EscalationType;

        if (changed)
        {
            episode.DistillationStatus = DistillationStatus.Pending;
            // As in QueueRedistillAsync, old episode-insight links are dropped before reprocessing.
            _db.EpisodeInsights.RemoveRange(
                await _db.EpisodeInsights.Where(ei => ei.EpisodeId == episode.Id).ToListAsync(ct));
        }

        // All existing tag links are dropped and rebuilt from command.Tags. An empty list leaves
        // the episode untagged, which makes it Incomplete.
        _db.EpisodeTags.RemoveRange(episode.EpisodeTags);

        var tags = await ResolveTagsAsync(command.Tags, ct);
        foreach (var tag in tags)
        {
            _db.EpisodeTags.Add(new EpisodeTag { EpisodeId = episode.Id, TagId = tag.Id });
        }

        // Same rule as DetermineQuality, applied to the updated values, so an edit can move an
        // episode from Complete to Incomplete.
        var hasEnoughContent = tags.Count > 0
            && !string.IsNullOrWhiteSpace(episode.Situation)
            && !string.IsNullOrWhiteSpace(episode.DecisionChosenOption)
            && !string.IsNullOrWhiteSpace(episode.DecisionReasoning);
        episode.Quality = hasEnoughContent ? EpisodeQuality.Complete : EpisodeQuality.Incomplete;

        await _db.SaveChangesAsync(ct);
        return episode;
    }

    public async Task<int> DeleteAsync(Guid episodeId, CancellationToken ct = default)
    {
        var episode = await _db.Episodes
            .Include(e => e.EpisodeTags)
            .Include(e => e.EpisodeInsights)
            .FirstOrDefaultAsync(e => e.Id == episodeId, ct);

        // A result of -1 means not found. It differs from 0, which means the episode was deleted
        // and had no linked insights.
        if (episode is null)
            return -1;

        // The count is taken before the links are removed. It is the value reported to the caller.
        var linkedInsights = episode.EpisodeInsights.Count;

        // Tag and insight links are removed explicitly alongside the episode, in the same save.
        _db.EpisodeTags.RemoveRange(episode.EpisodeTags);
        _db.EpisodeInsights.RemoveRange(episode.EpisodeInsights);
        _db.Episodes.Remove(episode);

        await _db.SaveChangesAsync(ct);
        return linkedInsights;
    }

    private async Task<List<Tag>> ResolveTagsAsync(
        List<string> tagValues, CancellationToken ct)
    {
        // Values are lowercased, trimmed, stripped of blanks and deduplicated. For example, ["Auth
        // ", "auth", "  "] becomes ["auth"].
        var normalized = tagValues
            .Select(t => t.ToLower().Trim())
            .Where(t => !string.IsNullOrEmpty(t))
            .Distinct()
            .ToList();

        // When nothing is left after normalization, no database query is made and the caller sees
        // a tag count of zero.
        if (normalized.Count == 0)
            return [];

        // Matching is exact on the normalized value, which relies on stored tags having been
        // normalized the same way.
        var existing = await _db.Tags
            .Where(t => normalized.Contains(t.Value))
            .ToListAsync(ct);

        var existingValues = existing.Select(t => t.Value).ToHashSet();
        // Missing values get new Tag entities that are only added to the context. The returned
        // list mixes loaded and new tags, one per normalized value.
        foreach (var newValue in normalized.Where(v => !existingValues.Contains(v)))
        {
            var tag = new Tag { Id = Guid.NewGuid(), Value = newValue };
            _db.Tags.Add(tag);
            existing.Add(tag);
        }

        return existing;
    }

    /// <summary>
    /// Complete only when situation, chosen option and reasoning are all non-blank and at least one
    /// tag survived normalization; otherwise Incomplete.
    /// </summary>
    private static EpisodeQuality DetermineQuality(SubmitEpisodeCommand cmd, int tagCount)
    {
        // Any blank field, or zero tags, is enough to make the episode Incomplete.
        if (string.IsNullOrWhiteSpace(cmd.Situation) ||
            string.IsNullOrWhiteSpace(cmd.DecisionChosenOption) ||
            string.IsNullOrWhiteSpace(cmd.DecisionReasoning) ||
            tagCount <= 0)
            return EpisodeQuality.Incomplete;

        return EpisodeQuality.Complete;
    }

}
