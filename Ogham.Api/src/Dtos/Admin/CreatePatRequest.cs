/*
 * Request body for creating a PAT, with a name, scopes, an optional expiry and a fair-use flag
 * that defaults to true.
 */
namespace Ogham.Api.Dtos.Admin;

public sealed class CreatePatRequest
{
    public string Name { get; set; } = string.Empty;
    public List<string> Scopes { get; set; } = new();
    public DateTime? ExpiresAt { get; set; }
    public bool FairUseApplies { get; set; } = true;
}
