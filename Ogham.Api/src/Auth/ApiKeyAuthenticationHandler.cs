/*
 * Authenticates API requests that carry a bearer key in the Authorization header. A key equal to
 * one of the two configured admin keys gets a fixed full scope set, including "admin", with fair
 * use off, and needs no database access. Any other key is SHA-256 hashed and looked up among
 * personal access tokens that are neither revoked nor expired. A match has its last-used time
 * saved and yields claims for its id, its fair-use flag and its scopes.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Ogham.Application.Configuration;
using Ogham.Domain.Entities;
using Ogham.Infrastructure.Persistence;

namespace Ogham.Api.Auth;

public sealed class ApiKeyAuthenticationHandler
    : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly OghamConfig _config;
    private readonly IServiceScopeFactory _scopeFactory;

    public ApiKeyAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        OghamConfig config,
        IServiceScopeFactory scopeFactory)
        : base(options, logger, encoder)
    {
        _config = config;
        _scopeFactory = scopeFactory;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A missing header or a non-Bearer scheme returns NoResult rather than Fail, so the
        // request is simply left unauthenticated by this scheme.
        if (!Request.Headers.TryGetValue("Authorization", out var authHeader))
            return AuthenticateResult.NoResult();

        var headerValue = authHeader.ToString();
        if (!headerValue.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return AuthenticateResult.NoResult();

        // Drops the seven-character prefix and trims, so "Bearer  abc " gives "abc".
        var key = headerValue["Bearer ".Length..].Trim();
        if (string.IsNullOrEmpty(key))
            return AuthenticateResult.Fail("Empty key.");

        if (IsAdminKey(key))
        {
            var claims = BuildAdminClaims();
            var identity = new ClaimsIdentity(claims, Scheme.Name);
            var principal = new ClaimsPrincipal(identity);
            return AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name));
        }

        // Stored tokens hold only the lowercase hex digest, so the presented key must be hashed
        // the same way before it is compared.
        var keyHash = HashKey(key);

        // The handler resolves the DbContext from its own scope, and that scope is disposed when
        // the method returns.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<OghamDbContext>();

        // A null ExpiresAt means the token never expires.
        var pat = await db.PersonalAccessTokens
            .Where(p => p.KeyHash == keyHash
                     && p.RevokedAt == null
                     && (p.ExpiresAt == null || p.ExpiresAt > DateTime.UtcNow))
            .FirstOrDefaultAsync();

        if (pat is null)
            return AuthenticateResult.Fail("Invalid or expired API key.");

        // Every successful token request writes to the database before the ticket is built.
        pat.LastUsedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();

        var patClaims = BuildPatClaims(pat);
        var patIdentity = new ClaimsIdentity(patClaims, Scheme.Name);
        var patPrincipal = new ClaimsPrincipal(patIdentity);
        return AuthenticateResult.Success(new AuthenticationTicket(patPrincipal, Scheme.Name));
    }

    /// <summary>
    /// A config slot that is null or empty is skipped, so an unset slot can never match.
    /// </summary>
    private bool IsAdminKey(string key)
        => (!string.IsNullOrEmpty(_config.Auth.AdminKey1) && key == _config.Auth.AdminKey1)
        || (!string.IsNullOrEmpty(_config.Auth.AdminKey2) && key == _config.Auth.AdminKey2);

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
        new("fairuse_applies", "false"),
    ];

    /// <summary>
    /// The fair-use flag becomes "true" or "false". Scopes like "episodes:read, tags:write,," give
    /// two scope claims.
    /// </summary>
    private static IEnumerable<Claim> BuildPatClaims(PersonalAccessToken pat)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.Name, "pat"),
            new("pat_id", pat.Id.ToString()),
            new("fairuse_applies", pat.FairUseApplies.ToString().ToLower())
        };

        foreach (var scope in pat.Scopes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            claims.Add(new Claim("scope", scope));

        return claims;
    }

    /// <summary>
    /// Produces 64 lowercase hex characters.
    /// </summary>
    private static string HashKey(string key)
    {
        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
