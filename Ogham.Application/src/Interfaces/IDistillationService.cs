/*
 * Distills a single Episode entity passed in directly, or queues several episodes by id for
 * redistillation and returns an int.
 */
using Ogham.Domain.Entities;

namespace Ogham.Application.Interfaces;

public interface IDistillationService
{
    Task DistillAsync(Episode episode, CancellationToken ct = default);
    Task<int> QueueRedistillAsync(IEnumerable<Guid> episodeIds, CancellationToken ct = default);
}
