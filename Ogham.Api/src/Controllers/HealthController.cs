using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Ogham.Api.Controllers;

[ApiController]
public class HealthController : ControllerBase
{
    private readonly HealthCheckService _healthCheckService;

    public HealthController(HealthCheckService healthCheckService)
    {
        _healthCheckService = healthCheckService;
    }

    /// <summary>
    /// Liveness probe. Returns 200 as long as the process is running.
    /// </summary>
    [HttpGet("/health")]
    public IActionResult Liveness() => Ok(new { status = "alive" });

    /// <summary>
    /// Readiness probe. Returns 200 only when all registered health checks
    /// report healthy, otherwise 503.
    /// </summary>
    [HttpGet("/health/ready")]
    public async Task<IActionResult> Readiness(CancellationToken ct)
    {
        var report = await _healthCheckService.CheckHealthAsync(ct);
        // Degraded counts as not ready, so traffic is held back until every check reports Healthy.
        var statusCode = report.Status == HealthStatus.Healthy ? StatusCodes.Status200OK : StatusCodes.Status503ServiceUnavailable;

        // The per-check breakdown goes into the 503 body as well, so a failing probe shows which
        // check caused it.
        return StatusCode(statusCode, new
        {
            status = report.Status.ToString(),
            checks = report.Entries.Select(e => new
            {
                name = e.Key,
                status = e.Value.Status.ToString(),
                description = e.Value.Description
            })
        });
    }
}
