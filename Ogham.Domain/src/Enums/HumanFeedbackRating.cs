/*
 * Optional reviewer verdict on an episode: positive, neutral or negative.
 */
namespace Ogham.Domain.Enums;

public enum HumanFeedbackRating
{
    Positive,
    Neutral,
    Negative
}
