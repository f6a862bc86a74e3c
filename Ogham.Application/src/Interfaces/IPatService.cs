/*
 * Manages personal access tokens: list, create, revoke and toggle fair use. CreateAsync returns
 * the raw key alongside the stored token entity.
 */
using Ogham.Application.Commands;
using Ogham.Domain.Entities;

namespace Ogham.Application.Interfaces;

public interface IPatService
{
    Task<List<PersonalAccessToken>> ListAsync(CancellationToken ct = default);
    Task<(PersonalAccessToken Token, string RawKey)> CreateAsync(CreatePatCommand command, CancellationToken ct = default);
    Task<bool> RevokeAsync(Guid id, CancellationToken ct = default);
    Task<bool> UpdateFairUseAsync(Guid id, bool fairUseApplies, CancellationToken ct = default);
}
