/*
 * Defines a requirement that names one scope, and a handler that meets it when the user holds that
 * scope claim or the "admin" scope. Otherwise it leaves the requirement unmet without failing it.
 */
using Microsoft.AspNetCore.Authorization;

namespace Ogham.Api.Auth;

public sealed class ScopeRequirement : IAuthorizationRequirement
{
    public string Scope { get; }

    public ScopeRequirement(string scope) => Scope = scope;
}

public sealed class ScopeAuthorizationHandler
    : AuthorizationHandler<ScopeRequirement>
{
    protected override Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        ScopeRequirement requirement)
    {
        var scopes = context.User.FindAll("scope")
            .Select(c => c.Value)
            .ToHashSet();

        if (scopes.Contains("admin") || scopes.Contains(requirement.Scope))
            context.Succeed(requirement);

        return Task.CompletedTask;
    }
}
