/*
 * Admin endpoints for personal access tokens: listing, issuing, revoking and switching the
 * fair-use flag, all behind the AdminScope policy. Creation passes the caller's own "scope" claims
 * to the token service together with the requested scopes, and the service's exceptions are turned
 * into 403 or 400 responses. Scopes are kept on the entity as one comma-joined string, which both
 * the create response and MapToResponse split back into a list. The raw token appears only in the
 * create response; list items carry no key.
 */
using Ogham.Api.Dtos.Admin;
using Ogham.Application.Commands;
using Ogham.Application.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Ogham.Api.Controllers.Admin;

[ApiController]
[Route("api/v1/admin/pats")]
[Authorize(Policy = "AdminScope")]
public class PatController : ControllerBase
{
    private readonly IPatService _patService;

    public PatController(IPatService patService)
    {
        _patService = patService;
    }

    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        var pats = await _patService.ListAsync(ct);
        return Ok(pats.Select(MapToResponse));
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreatePatRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            return BadRequest(new { error = "Name is required." });

        // An empty scope list is refused here; the scope values themselves are not inspected in
        // this controller.
        if (request.Scopes.Count == 0)
            return BadRequest(new { error = "At least one scope is required." });

        // Extract the caller's current scopes
        var callerScopes = User.FindAll("scope").Select(c => c.Value);

        // callerScopes is a lazy sequence over the claims, read only when the service enumerates
        // it. An UnauthorizedAccessException from the service becomes a 403 problem response, and
        // an ArgumentException, including its subclasses, a 400 with the exception's message.
        try
        {
            var (pat, rawToken) = await _patService.CreateAsync(
                new CreatePatCommand(request.Name, request.Scopes, request.ExpiresAt, callerScopes, request.FairUseApplies),
                ct);

            // The Location header points at the List route because this controller has no
            // single-token GET; this body is where the raw token (Key) is returned.
            return CreatedAtAction(nameof(List), new CreatePatResponse
            {
                Id = pat.Id,
                Name = pat.Name,
                Scopes = pat.Scopes.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList(),
                ExpiresAt = pat.ExpiresAt,
                CreatedAt = pat.CreatedAt,
                FairUseApplies = pat.FairUseApplies,
                Key = rawToken
            });
        }
        catch (UnauthorizedAccessException ex)
        {
            return Problem(ex.Message, statusCode: StatusCodes.Status403Forbidden);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Revoke(Guid id, CancellationToken ct)
    {
        var revoked = await _patService.RevokeAsync(id, ct);
        // A false result from the service is read as an unknown id and gives 404; success gives
        // 204 with no body.
        return revoked ? NoContent() : NotFound(new { error = $"PAT {id} not found." });
    }

    [HttpPut("{id:guid}/fair-use")]
    public async Task<IActionResult> UpdateFairUse(Guid id, [FromBody] UpdateFairUseRequest request, CancellationToken ct)
    {
        var updated = await _patService.UpdateFairUseAsync(id, request.FairUseApplies, ct);
        // Uses the same false-to-404, true-to-204 mapping as Revoke.
        return updated ? NoContent() : NotFound(new { error = $"PAT {id} not found." });
    }

    /// <summary>
    /// Empty segments are dropped but entries are not trimmed, so "a,,b" gives ["a","b"], "a, b"
    /// gives ["a"," b"], and an empty string gives an empty list.
    /// </summary>
    private static PatResponse MapToResponse(Domain.Entities.PersonalAccessToken p) => new()
    {
        Id = p.Id,
        Name = p.Name,
        Scopes = p.Scopes.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList(),
        ExpiresAt = p.ExpiresAt,
        CreatedAt = p.CreatedAt,
        LastUsedAt = p.LastUsedAt,
        FairUseApplies = p.FairUseApplies
    };
}
