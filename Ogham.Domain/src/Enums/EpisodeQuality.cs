/*
 * Whether an episode is Complete or Incomplete; Complete is the default.
 */
namespace Ogham.Domain.Enums;

public enum EpisodeQuality
{
    Complete,
    Incomplete
}
