/*
 * Triggers a reindex of episodes and insights through the reindex service and reports the counts,
 * errors and duration.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Ogham.Application.Interfaces;

namespace Ogham.Api.Controllers.Admin;

[ApiController]
[Route("api/v1/admin/reindex")]
[Authorize(Policy = "AdminScope")]
public class ReindexController : ControllerBase
{
    private readonly IReindexService _reindex;

    public ReindexController(IReindexService reindex)
    {
        _reindex = reindex;
    }

    [HttpPost]
    public async Task<IActionResult> Post([FromQuery] bool force = false, CancellationToken ct = default)
    {
        // force is passed on unchanged; a non-null ErrorMessage gives 400 with that message and no
        // counts, otherwise the counts, the Errors value and the duration are returned with 200.
        var result = await _reindex.ReindexAsync(force, ct);
        if (result.ErrorMessage is not null)
            return BadRequest(new { error = result.ErrorMessage });
        return Ok(new
        {
            episodes = result.EpisodesIndexed,
            insights = result.InsightsIndexed,
            errors = result.Errors,
            durationMs = result.DurationMs,
        });
    }
}
