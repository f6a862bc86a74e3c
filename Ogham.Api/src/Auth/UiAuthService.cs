/*
 * Checks a key entered for the UI and returns a principal with the "Cookie" authentication type,
 * or null. The admin and token rules match the bearer handler, with these differences: a
 * whitespace-only key is rejected, the lookup goes through the injected IOghamDb and honours
 * cancellation, LastUsedAt is not updated, and the claims carry neither a token id nor a fair-use
 * flag.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Ogham.Application.Configuration;
using Ogham.Application.Interfaces;

namespace Ogham.Api.Auth;

public sealed class UiAuthService
{
    private readonly OghamConfig _config;
    private readonly IOghamDb _db;

    public UiAuthService(OghamConfig config, IOghamDb db)
    {
        _config = config;
        _db = db;
    }

    public async Task<ClaimsPrincipal?> ValidateKeyAsync(string key, CancellationToken ct = default)
    {
        // Null, empty or all-whitespace input returns null without checking any admin key or
        // database.
        if (string.IsNullOrWhiteSpace(key)) return null;

        if (IsAdminKey(key))
            return BuildPrincipal(BuildAdminClaims());

        var keyHash = HashKey(key);
        var pat = await _db.PersonalAccessTokens
            .Where(p => p.KeyHash == keyHash && p.RevokedAt == null
                     && (p.ExpiresAt == null || p.ExpiresAt > DateTime.UtcNow))
            .FirstOrDefaultAsync(ct);

        // An unknown, revoked or expired token gives null, so the caller cannot tell these cases
        // apart.
        return pat is null ? null : BuildPrincipal(BuildPatClaims(pat.Scopes));
    }

    private bool IsAdminKey(string key)
        => (!string.IsNullOrEmpty(_config.Auth.AdminKey1) && key == _config.Auth.AdminKey1)
        || (!string.IsNullOrEmpty(_config.Auth.AdminKey2) && key == _config.Auth.AdminKey2);

    private static ClaimsPrincipal BuildPrincipal(IEnumerable<Claim> claims)
        => new(new ClaimsIdentity(claims, "Cookie"));

    private static IEnumerable<Claim> BuildAdminClaims() =>
    [
        new(ClaimTypes.Name, "admin"),
        new("scope", "episodes:read"),
        new("scope", "episodes:write"),
        new("scope", "insights:read"),
        new("scope", "insights:write"),
        new("scope", "insights:query"),
        new("scope", "feedback:write"),
        new("scope", "tags:write"),
        new("scope", "admin"),
    ];

    /// <summary>
    /// Takes only the comma-separated scope string, so the principal holds just the name "pat" and
    /// the trimmed, non-empty scopes.
    /// </summary>
    private static IEnumerable<Claim> BuildPatClaims(string scopes)
    {
        var claims = new List<Claim> { new(ClaimTypes.Name, "pat") };
        foreach (var s in scopes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            claims.Add(new Claim("scope", s));
        return claims;
    }

    private static string HashKey(string key)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
}
