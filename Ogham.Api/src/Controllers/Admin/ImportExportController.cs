/*
 * Moves episodes and insights in and out in bulk for admin callers. Export reads every record
 * through the list services with an unbounded page size and maps each one to a reduced export DTO.
 * Import walks the request's lists and submits or creates each item one by one through the same
 * services, then reports how many calls it made. Both directions copy only selected fields, so a
 * record loses its other fields on a round trip.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Ogham.Application.Commands;
using Ogham.Application.Interfaces;
using Ogham.Application.Queries;
using Ogham.Api.Dtos.Admin;
using Ogham.Domain.Enums;
using Ogham.Domain.ValueObjects;

namespace Ogham.Api.Controllers.Admin;

[ApiController]
[Route("api/v1/admin")]
[Authorize(Policy = "AdminScope")]
public class ImportExportController : ControllerBase
{
    private readonly IEpisodeService _episodeService;
    private readonly IInsightService _insightService;

    public ImportExportController(IEpisodeService episodeService, IInsightService insightService)
    {
        _episodeService = episodeService;
        _insightService = insightService;
    }

    // GET /api/v1/admin/export
    [HttpGet("export")]
    public async Task<IActionResult> Export(
        [FromQuery] bool episodes = true,
        [FromQuery] bool insights = true,
        CancellationToken ct = default)
    {
        var response = new ExportResponse();

        // Either part can be left out with episodes=false or insights=false. An omitted part keeps
        // whatever ExportResponse initialises it to.
        if (episodes)
        {
            // With all filters null, page 1 and int.MaxValue as the page size ask for every
            // episode in a single page.
            var (allEpisodes, _) = await _episodeService.ListAsync(
                new EpisodeListFilter(null, null, null, null, null, null, null, 1, int.MaxValue), ct);

            response.Episodes = allEpisodes.Select(e => new EpisodeExportDto
            {
                Id = e.Id,
                ClientSystemName = e.ClientSystemName,
                Situation = e.Situation,
                DecisionChosenOption = e.DecisionChosenOption,
                DecisionReasoning = e.DecisionReasoning,
                EscalationType = e.EscalationType.ToString().ToLower(),
                Quality = e.Quality.ToString().ToLower(),
                DistillationStatus = e.DistillationStatus.ToString().ToLower(),
                Tags = e.EpisodeTags.Select(et => et.Tag.Value).ToList(),
                CreatedAt = e.CreatedAt
            }).ToList();
        }

        if (insights)
        {
            // Insights use the same all-in-one-page request, with every filter null.
            var (allInsights, _) = await _insightService.ListAsync(
                new InsightListFilter(null, null, null, 1, int.MaxValue), ct);

            response.Insights = allInsights.Select(i => new InsightExportDto
            {
                Id = i.Id,
                Category = i.Category.ToString().ToLower(),
                SituationPattern = i.SituationPattern,
                Recommendation = i.Recommendation,
                Confidence = i.Confidence,
                RelevanceScore = i.RelevanceScore,
                Status = i.Status.ToString().ToLower(),
                Tags = i.InsightTags.Select(it => it.Tag.Value).ToList(),
                CreatedAt = i.CreatedAt
            }).ToList();
        }

        return Ok(response);
    }

    // POST /api/v1/admin/import
    [HttpPost("import")]
    public async Task<IActionResult> Import(
        [FromBody] ImportRequest request,
        CancellationToken ct)
    {
        var episodeCount = 0;
        var insightCount = 0;

        // When Episodes is null, the ?. makes this comparison false, so null and empty lists both
        // skip the loop.
        if (request.Episodes?.Count > 0)
        {
            foreach (var dto in request.Episodes)
            {
                // An unparseable escalation type becomes the enum's default value, its zero
                // member, so the import does not fail on it.
                var parsedEscalation = Enum.TryParse<EscalationType>(dto.EscalationType, true, out var et)
                    ? et
                    : default;

                // Each episode is submitted as new. The file's Id, Quality, DistillationStatus and
                // CreatedAt are not passed, and the workflow, agent and option fields are sent as
                // null.
                await _episodeService.SubmitAsync(new SubmitEpisodeCommand(
                    ClientSystemName: dto.ClientSystemName,
                    ClientSystemVersion: null,
                    ClientInstanceId: null,
                    WorkflowType: null,
                    WorkflowGoal: null,
                    WorkflowPhase: null,
                    AgentId: null,
                    AgentType: null,
                    StepName: null,
                    TaskDescription: null,
                    Situation: dto.Situation,
                    Options: null,
                    DecisionChosenOption: dto.DecisionChosenOption,
                    DecisionReasoning: dto.DecisionReasoning,
                    EscalationType: parsedEscalation,
                    DebateTrace: null,
                    DomainTags: dto.Tags,
                    null), ct);
                // Items are awaited one at a time. A call that throws ends the loop and the
                // request, so no counts are returned and later items are never sent.
                episodeCount++;
            }
        }

        if (request.Insights?.Count > 0)
        {
            foreach (var dto in request.Insights)
            {
                // An unknown category is stored as Operational.
                var category = Enum.TryParse<InsightCategory>(dto.Category, true, out var cat)
                    ? cat
                    : InsightCategory.Operational;

                // Id, RelevanceScore and Status from the file are not passed on. Every imported
                // insight is attributed to "import".
                await _insightService.CreateAsync(new CreateInsightCommand(
                    Category: category,
                    SituationPattern: dto.SituationPattern,
                    Recommendation: dto.Recommendation,
                    Confidence: dto.Confidence,
                    Tags: dto.Tags,
                    Actor: "import"), ct);
                insightCount++;
            }
        }

        // The counts are the number of service calls made. For example, 3 episodes and no insights
        // in the request give episodes 3 and insights 0.
        return Ok(new { imported = new { episodes = episodeCount, insights = insightCount } });
    }
}
