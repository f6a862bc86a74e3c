namespace Ogham.Domain.Enums;

// NotRelevant (engageant mais pas utile) se distingue de Counterproductive (conduit à l'erreur).
public enum UsageFeedbackRating
{
    /// <summary>
    /// Helpful is the first member, so an unset rating reads as Helpful.
    /// </summary>
    Helpful,
    Partial,
    NotRelevant,
    Counterproductive
}
