using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace Ogham.Api.Mcp;

/// <summary>
/// Scope enforcement for the Ogham MCP tools. Tools hold no per-caller state on purpose — they
/// just call the existing application services.
/// The one per-tool rule is scope: the PAT a tool is invoked with must carry the scope
/// the tool needs.
/// </summary>
internal static class McpScopeGuard
{
    /// <summary>
    /// Returns a JSON error string when the current caller lacks <paramref name="requiredScope"/>,
    /// otherwise <c>null</c> (tool may proceed). "admin" scope is a
    /// superset and always passes.
    /// </summary>
    public static string? Require(IHttpContextAccessor accessor, string requiredScope)
    {
        var http = accessor.HttpContext;
        if (http is null)
            return null; // no HTTP context (e.g. stdio) — scope guard not applicable

        // Authentication is checked before scopes, so an anonymous caller gets "Unauthorized"
        // rather than "Forbidden".
        if (http.User.Identity?.IsAuthenticated != true)
            return Error("Unauthorized: authentication required.");

        // Each "scope" claim counts as one whole scope, compared case-sensitively. A single claim
        // holding several space-separated scopes matches none of them.
        var scopes = http.User.FindAll("scope").Select(c => c.Value).ToHashSet();
        if (scopes.Contains("admin") || scopes.Contains(requiredScope))
            return null;

        return Error($"Forbidden: scope '{requiredScope}' is required.");
    }

    /// <summary>
    /// Errors come back as a tool result of the form {"error": "..."} and are never thrown.
    /// </summary>
    private static string Error(string message)
        => JsonSerializer.Serialize(new { error = message });
}
