/*
 * Exposes a POST endpoint that answers an authenticated caller's situation with matching insights
 * and any pending outcomes. The handler validates the body, builds a QueryCommand from the request
 * filters and the caller's claims, passes it to IQueryService, then maps the result into a
 * QueryResponse. Configured semantic and lexical weights are applied on the way out to derive each
 * match's relevance score.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Ogham.Api.Dtos.Agent;
using Ogham.Application.Commands;
using Ogham.Application.Configuration;
using Ogham.Application.Interfaces;

namespace Ogham.Api.Controllers.Agent;

[ApiController]
[Route("api/v1/agent/query")]
[Authorize(Policy = "InsightsQuery")]
public class QueryController : ControllerBase
{
    private readonly IQueryService _queryService;
    private readonly OghamConfig _config;

    public QueryController(IQueryService queryService, OghamConfig config)
    {
        _queryService = queryService;
        _config = config;
    }

    [HttpPost]
    public async Task<IActionResult> Query([FromBody] QueryRequest request, CancellationToken ct)
    {
        // A null, empty or whitespace-only situation returns 400 before any claims are read or the
        // service is called.
        if (string.IsNullOrWhiteSpace(request.Situation))
            return BadRequest(new { message = "Situation is required." });

        // The clientSystem claim takes precedence and the Name claim is the fallback. The client
        // system name stays null when neither claim is present.
        var clientSystemName = User.FindFirst("clientSystem")?.Value
            ?? User.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value;

        // ClientInstanceId is always null here. PatId is set only when the pat_id claim parses as
        // a Guid. FairUseApplies is true unless the fairuse_applies claim is exactly "false", so a
        // missing claim counts as true.
        var command = new QueryCommand(
            Situation: request.Situation,
            ClientSystemName: clientSystemName,
            ClientInstanceId: null,
            FilterTags: request.Filters?.Tags,
            FilterCategory: request.Filters?.Category,
            FilterStatus: request.Filters?.Status,
            FilterEscalationType: request.Filters?.EscalationType,
            Limit: request.Limit,
            MinEffectiveScore: request.MinEffectiveScore,
            PatId: Guid.TryParse(User.FindFirst("pat_id")?.Value, out var patId) ? patId : null,
            FairUseApplies: User.FindFirst("fairuse_applies")?.Value != "false");

        var result = await _queryService.QueryAsync(command, ct);

        // Weights are read on each request from configuration and passed to Scoring.RelevanceScore
        // together with each match's semantic similarity and lexical score.
        var semWeight = _config.Query.SemanticWeight;
        var lexWeight = _config.Query.LexicalWeight;

        var response = new QueryResponse
        {
            Insights = result.Insights.Select(i => new InsightMatchDto
            {
                InsightId = i.InsightId,
                Category = i.Category.ToString().ToLower(),
                SituationPattern = i.SituationPattern,
                Recommendation = i.Recommendation,
                Confidence = i.Confidence,
                RelevanceScore = i.RelevanceScore,
                EffectiveScore = i.EffectiveScore,
                Status = i.Status.ToString().ToLower(),
                Tags = i.Tags,
                SourceEpisodeCount = i.SourceEpisodeCount,
                FinalScore = i.FinalScore,
                MatchRelevanceScore = Ogham.Application.Scoring.RelevanceScore(i.SemanticSimilarity, i.LexicalScore, semWeight, lexWeight),
                QualityScore = i.EffectiveScore
            }).ToList(),
            PendingOutcomes = result.PendingOutcomes.Select(p => new PendingOutcomeDto
            {
                EpisodeId = p.EpisodeId,
                Situation = p.Situation,
                DecisionChosenOption = p.DecisionChosenOption,
                CreatedAt = p.CreatedAt
            }).ToList(),
            QueryLogId = result.QueryLogId,
            FairUse = result.FairUse
        };

        return Ok(response);
    }
}
