/*
 * Immutable record with name, scopes, optional expiry, caller scopes and a fair-use flag
 * defaulting to true.
 */
namespace Ogham.Application.Commands;

public record CreatePatCommand(
    string Name,
    List<string> Scopes,
    DateTime? ExpiresAt,
    IEnumerable<string> CallerScopes,
    bool FairUseApplies = true);
