using Microsoft.EntityFrameworkCore;
using Ogham.Application.Commands;
using Ogham.Application.Interfaces;
using Ogham.Domain.Entities;

namespace Ogham.Application.Services;

/// <summary>
/// CRUD for Personal Access Tokens.
/// Plain-text key is returned once on creation and never stored.
/// </summary>
public sealed class PatService : IPatService
{
    private readonly IOghamDb _db;

    /// <summary>All scopes that can be granted.</summary>
    private static readonly HashSet<string> ValidScopes = new HashSet<string>
    {
        "episodes:read",
        "episodes:write",
        "insights:read",
        "insights:write",
        "insights:query",
        "feedback:write",
        "tags:write",
        "admin",
    };

    public PatService(IOghamDb db)
    {
        _db = db;
    }

    /// <summary>List all non-revoked PATs (caller maps to response DTO).</summary>
    public Task<List<PersonalAccessToken>> ListAsync(CancellationToken ct = default)
    {
        // Expired tokens are not filtered out here, only revoked ones.
        return _db.PersonalAccessTokens
            .Where(p => p.RevokedAt == null)
            .OrderByDescending(p => p.CreatedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Generate a new PAT. Returns both the entity and the plain-text key.
    /// The plain-text key is NEVER stored; only its SHA-256 hash is persisted.
    /// </summary>
    public async Task<(PersonalAccessToken Token, string RawKey)> CreateAsync(
        CreatePatCommand command,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(command.Name))
            throw new ArgumentException("PAT name is required.", nameof(command));

        if (command.Scopes.Count == 0)
            throw new ArgumentException("At least one scope is required.", nameof(command));

        var unknownScopes = command.Scopes.Where(s => !ValidScopes.Contains(s)).ToList();
        if (unknownScopes.Count > 0)
            throw new ArgumentException(
                $"Unknown scope(s): {string.Join(", ", unknownScopes)}. " +
                $"Valid: {string.Join(", ", ValidScopes)}.");

        // Only a caller holding the admin scope can grant admin scope.
        var callerScopes = command.CallerScopes.ToHashSet();
        // Checked after scope validation, so a request with an unknown scope fails with
        // ArgumentException even when it also asks for admin without holding it.
        if (command.Scopes.Contains("admin") && !callerScopes.Contains("admin"))
            throw new UnauthorizedAccessException(
                "Only callers with the 'admin' scope may create admin-scoped PATs.");

        var plainKey = GeneratePlainKey();
        var keyHash = HashKey(plainKey);

        var pat = new PersonalAccessToken
        {
            Id = Guid.NewGuid(),
            Name = command.Name,
            KeyHash = keyHash,
            Scopes = string.Join(",", command.Scopes.Distinct()),
            ExpiresAt = command.ExpiresAt,
            CreatedAt = DateTime.UtcNow,
            FairUseApplies = command.FairUseApplies,
        };

        _db.PersonalAccessTokens.Add(pat);
        await _db.SaveChangesAsync(ct);

        // This is the only point where the plain key leaves the service; after return it cannot be
        // recovered from the stored hash.
        return (pat, plainKey);
    }

    /// <summary>Revoke a PAT by setting RevokedAt. Returns false if not found.</summary>
    public async Task<bool> RevokeAsync(Guid id, CancellationToken ct = default)
    {
        var pat = await _db.PersonalAccessTokens
            .FirstOrDefaultAsync(p => p.Id == id, ct);

        if (pat is null)
            return false;

        // Revoking again overwrites RevokedAt with the newer time and still returns true;
        // ListAsync hides the token either way.
        pat.RevokedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Toggle fair-use enforcement on a PAT. Returns false if not found.</summary>
    public async Task<bool> UpdateFairUseAsync(Guid id, bool fairUseApplies, CancellationToken ct = default)
    {
        var pat = await _db.PersonalAccessTokens.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (pat is null) return false;
        pat.FairUseApplies = fairUseApplies;
        await _db.SaveChangesAsync(ct);
        return true;
    }

    private static string GeneratePlainKey()
    {
        // 32 bytes of CSPRNG → base64url (no padding) ≈ 43 chars
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        // Standard base64 of 32 bytes is 44 chars ending in one '='; mapping '+'/'/' to '-'/'_'
        // and trimming gives 43 URL-safe chars, so the key can travel in headers or query strings
        // unescaped.
        return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    private static string HashKey(string key)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(key));
        // Lowercase hex gives a fixed 64-char string; a presented key must be hashed the same way,
        // with UTF-8 and lowercase, or lookups by KeyHash will not match.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
