using Microsoft.EntityFrameworkCore;
using Ogham.Application.Interfaces;
using Ogham.Domain.Entities;

namespace Ogham.Application.Services;

/// <summary>
/// Manages the canonical tag vocabulary. <see cref="UpsertAsync"/> creates or refreshes entries,
/// <see cref="UpdateAsync"/> renames a tag unless the new value is already taken, and
/// <see cref="DeleteAsync"/> is strict — it refuses if any episode or insight still names the tag.
/// Tag values are stored trimmed and lower-cased.
/// </summary>
public sealed class TagService : ITagService
{
    private readonly IOghamDb _db;

    public TagService(IOghamDb db)
    {
        _db = db;
    }

    public Task<List<Tag>> ListAsync(CancellationToken ct = default)
        => _db.Tags.Include(t => t.EpisodeTags).Include(t => t.InsightTags).OrderBy(t => t.Value).ToListAsync(ct);

    /// <summary>Insert a new tag or update the <c>HalfLifeDays</c> of an existing one.</summary>
    public async Task<Tag> UpsertAsync(string value, int?halfLifeDays, CancellationToken ct = default)
    {
        // Lookups compare against the trimmed, lower-cased form, so " Build " and "build" resolve
        // to the same tag.
        var normalized = value.Trim().ToLowerInvariant();
        var tag = await _db.Tags.FirstOrDefaultAsync(t => t.Value == normalized, ct);
        if (tag is null)
        {
            tag = new Tag { Id = Guid.NewGuid(), Value = normalized, HalfLifeDays = halfLifeDays };
            _db.Tags.Add(tag);
        }
        else
        {
            // An existing tag's half-life is overwritten even with null, which clears a previously
            // set value.
            tag.HalfLifeDays = halfLifeDays;
        }
        await _db.SaveChangesAsync(ct);
        return tag;
    }

    /// <summary>Replaces <c>Value</c> with the normalized <paramref name="newValue"/> and <c>HalfLifeDays</c> with <paramref name="halfLifeDays"/>. Returns null if the tag does not exist; throws if another tag already has the new value.</summary>
    public async Task<Tag?> UpdateAsync(Guid id, string newValue, int?halfLifeDays, CancellationToken ct = default)
    {
        var tag = await _db.Tags.FirstOrDefaultAsync(t => t.Id == id, ct);
        if (tag is null) return null;

        var normalized = newValue.Trim().ToLowerInvariant();
        // The current tag is excluded, so renaming to its own value or changing only case or
        // spacing passes the check.
        if (await _db.Tags.AnyAsync(t => t.Value == normalized && t.Id != id, ct))
            throw new InvalidOperationException($"A tag with value '{normalized}' already exists.");
        tag.Value = normalized;
        tag.HalfLifeDays = halfLifeDays;
        await _db.SaveChangesAsync(ct);
        return tag;
    }

    /// <summary>Delete a tag. Throws <see cref="InvalidOperationException"/> if any episode or insight still references it.</summary>
    public async Task<bool> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var tag = await _db.Tags.FirstOrDefaultAsync(t => t.Id == id, ct);
        if (tag is null) return false;

        // The insight lookup is skipped when an episode reference already exists, since either one
        // alone blocks deletion.
        var hasEpisodes = await _db.EpisodeTags.AnyAsync(et => et.TagId == id, ct);
        var hasInsights = hasEpisodes || await _db.InsightTags.AnyAsync(it => it.TagId == id, ct);
        if (hasEpisodes || hasInsights)
            throw new InvalidOperationException(
                $"Tag '{tag.Value}' is still referenced by episodes or insights and cannot be deleted.");

        // Removal happens only after both reference checks, so a tag still named by any episode or
        // insight is never removed here.
        _db.Tags.Remove(tag);
        await _db.SaveChangesAsync(ct);
        return true;
    }
}
