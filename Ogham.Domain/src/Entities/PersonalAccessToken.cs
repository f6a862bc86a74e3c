namespace Ogham.Domain.Entities;

/// Personal Access Token : clé individuelle d'accès à Ogham (une par personne, nominative).
/// Seul le hash SHA-256 de la clé brute est stocké. Le scope détermine les permissions — l'admin est
/// une portée du même mécanisme, pas une table séparée ("administrateurs" sont côté Ogham des
/// comptes comme les autres, autorisés plus largement).
public class PersonalAccessToken
{
    /// <summary>
    /// Only the hash of the key is stored, so the raw key cannot be recovered from this row.
    /// </summary>
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string KeyHash { get; set; } = string.Empty;
    /// <summary>
    /// Stored as one comma-separated string, so scope names must not contain commas.
    /// </summary>
    public string Scopes { get; set; } = string.Empty;          // CSV
    public bool FairUseApplies { get; set; } = true;            // hérité au moment de la création ; le scope
                                                                 // admin reste fair-use-exempt même si ce flag est activé.
    public DateTime? ExpiresAt { get; set; }
    /// <summary>
    /// A null value means the token is not revoked, and a null ExpiresAt means it never expires.
    /// </summary>
    public DateTime? RevokedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Stays null until the token is first used.
    /// </summary>
    public DateTime? LastUsedAt { get; set; }
}
