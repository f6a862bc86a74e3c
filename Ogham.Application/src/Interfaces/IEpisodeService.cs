/*
 * Episode operations: submit, outcome update, single read, filtered listing, lookup of the
 * episodes behind an insight, edit and delete. The return types let an implementation report a
 * missing episode as false or null instead of a value.
 */
using Ogham.Application.Commands;
using Ogham.Application.Queries;
using Ogham.Application.Results;
using Ogham.Domain.Entities;
using Ogham.Domain.Enums;

namespace Ogham.Application.Interfaces;

public interface IEpisodeService
{
    Task<SubmitEpisodeResult> SubmitAsync(SubmitEpisodeCommand command, CancellationToken ct = default);
    Task<bool> UpdateOutcomeAsync(Guid episodeId, UpdateOutcomeCommand command, CancellationToken ct = default);
    Task<Episode?> GetAsync(Guid episodeId, CancellationToken ct = default);
    /// <summary>
    /// Items and Total come back together as one tuple, so a caller gets a list and a count from a
    /// single call.
    /// </summary>
    Task<(List<Episode> Items, int Total)> ListAsync(EpisodeListFilter filter, CancellationToken ct = default);
    Task<List<Episode>> GetSourceEpisodesForInsightAsync(Guid insightId, CancellationToken ct = default);
    Task<Episode?> UpdateAsync(Guid episodeId, UpdateEpisodeCommand command, CancellationToken ct = default);
    /// <summary>
    /// Returns an int rather than the bool used by the other delete operations in these interfaces.
    /// </summary>
    Task<int> DeleteAsync(Guid episodeId, CancellationToken ct = default);
}
