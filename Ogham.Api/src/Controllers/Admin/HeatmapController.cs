/*
 * Returns query-activity heatmap data for admins. The action normalises the dimension, granularity
 * and date window from the query string, passes them as a HeatmapFilter to the query log service,
 * and reshapes the result into labelled series over dates formatted as strings.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Ogham.Application.Interfaces;
using Ogham.Api.Dtos.Admin;
using Ogham.Application.Results;

namespace Ogham.Api.Controllers.Admin;

[ApiController]
[Route("api/v1/admin/heatmap")]
[Authorize(Policy = "AdminScope")]
public class HeatmapController : ControllerBase
{
    private readonly IQueryLogService _queryLogService;

    public HeatmapController(IQueryLogService queryLogService)
    {
        _queryLogService = queryLogService;
    }

    [HttpGet]
    public async Task<IActionResult> Get(
        [FromQuery] string dimension = "client", // client | tag | insight
        [FromQuery] DateTime? from = null,
        [FromQuery] DateTime? to = null,
        [FromQuery] string granularity = "day", // day | week | month
        CancellationToken ct = default)
    {
        // Validate dimension
        var validDimensions = new[] { "tag", "insight", "client" };
        // The comparison is case-sensitive, so "Tag" falls back to "client" instead of raising an
        // error.
        if (!validDimensions.Contains(dimension))
            dimension = "client";

        // Validate granularity
        var validGranularities = new[] { "day", "week", "month" };
        // An unknown granularity, including a known one in different casing, falls back to "day".
        if (!validGranularities.Contains(granularity))
            granularity = "day";

        // Period default: last 30 days
        var fromDate = from ?? DateTime.UtcNow.AddDays(-30);
        var toDate = to ?? DateTime.UtcNow;
        // A reversed range is corrected rather than rejected. For example, if from is 10 days
        // after to, the window becomes the 30 days ending at to.
        if (fromDate > toDate) fromDate = toDate.AddDays(-30);

        var filter = new HeatmapFilter(dimension, fromDate, toDate, granularity);
        var heatmap = await _queryLogService.GetHeatmapAsync(filter, ct);

        // Dates are sent as yyyy-MM-dd strings. Each series passes its Values through unchanged,
        // in the order the service produced them.
        return Ok(new HeatmapResponse
        {
            Dimension = heatmap.Dimension,
            Granularity = heatmap.Granularity,
            Dates = heatmap.Dates.Select(d => d.ToString("yyyy-MM-dd")).ToList(),
            Series = heatmap.Series.Select(s => new HeatmapSeriesDto
            {
                Label = s.Label,
                Values = s.Values
            }).ToList()
        });
    }
}
