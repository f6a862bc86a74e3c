/*
 * Two ReindexAsync overloads, one taking a force flag, both returning ReindexResult.
 */
namespace Ogham.Application.Interfaces;

public interface IReindexService
{
    Task<ReindexResult> ReindexAsync(CancellationToken ct = default);
    Task<ReindexResult> ReindexAsync(bool force, CancellationToken ct = default);
}
