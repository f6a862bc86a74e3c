/*
 * Shapes a PAT for admin responses. Only the CreatePatResponse subtype carries the Key, so a plain
 * PatResponse has no Key field at all.
 */
namespace Ogham.Api.Dtos.Admin;

public class PatResponse
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<string> Scopes { get; set; } = new();
    public DateTime? ExpiresAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public bool FairUseApplies { get; set; }
}

public sealed class CreatePatResponse : PatResponse
{
    public string Key { get; set; } = string.Empty;
}
