/*
 * Carries a submitted episode's id together with its EpisodeQuality value.
 */
using Ogham.Domain.Enums;

namespace Ogham.Application.Results;

public record SubmitEpisodeResult(Guid EpisodeId, EpisodeQuality Quality);
