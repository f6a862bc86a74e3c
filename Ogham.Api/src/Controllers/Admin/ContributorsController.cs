/*
 * Serves the admin list of contributors: one GET asks the score service for every contributor's
 * scores, copies each into a ContributorDto and wraps them in a ContributorListResponse. The
 * controller keeps no state beyond the injected service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Ogham.Application.Interfaces;
using Ogham.Api.Dtos.Admin;

namespace Ogham.Api.Controllers.Admin;

/// <summary>
/// Access needs the AdminScope policy. The action takes no paging or filter parameters, so every
/// contributor the service returns comes back in one response.
/// </summary>
[ApiController]
[Route("api/v1/admin/contributors")]
[Authorize(Policy = "AdminScope")]
public class ContributorsController : ControllerBase
{
    private readonly IContributorScoreService _scoreService;

    public ContributorsController(IContributorScoreService scoreService)
    {
        _scoreService = scoreService;
    }

    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct)
    {
        var scores = await _scoreService.GetAllAsync(ct);

        // Items keep the order the service returned them in. CurrentStatus is sent as its enum
        // member name rather than its number.
        return Ok(new ContributorListResponse
        {
            Items = scores.Select(s => new ContributorDto
            {
                PatId = s.PatId,
                PatName = s.PatName,
                LastClientSystemName = s.LastClientSystemName,
                EpisodeCount = s.EpisodeCount,
                CompleteEpisodeCount = s.CompleteEpisodeCount,
                OutcomeCount = s.OutcomeCount,
                FeedbackCount = s.FeedbackCount,
                QueryCount = s.QueryCount,
                QueriesWithoutFeedback = s.QueriesWithoutFeedback,
                FeedbackRate = s.FeedbackRate,
                ContributorScore = s.ContributorScore,
                FairUseApplies = s.FairUseApplies,
                CurrentStatus = s.CurrentStatus.ToString(),
                LastUsedAt = s.LastUsedAt
            }).ToList()
        });
    }
}
