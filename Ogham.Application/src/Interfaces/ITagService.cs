/*
 * Lists, upserts, renames and deletes tags; upsert and update accept an optional half-life in
 * days, where null means none is given.
 */
using Ogham.Domain.Entities;

namespace Ogham.Application.Interfaces;

public interface ITagService
{
    Task<List<Tag>> ListAsync(CancellationToken ct = default);
    Task<Tag> UpsertAsync(string value, int? halfLifeDays, CancellationToken ct = default);
    Task<Tag?> UpdateAsync(Guid id, string newValue, int? halfLifeDays, CancellationToken ct = default);
    Task<bool> DeleteAsync(Guid id, CancellationToken ct = default);
}
