/*
 * Read-only admin endpoints over recorded retrieval queries, behind the AdminScope policy. List
 * builds a QueryLogFilter from an optional client name, tag, time range and paging, then copies
 * the service's summary rows into a paged envelope. Get returns one entry with its request
 * filters, the scores of each returned insight, and its latency figures. Both actions only copy
 * service results into DTOs field by field and add no logic of their own.
 */
using Ogham.Api.Dtos.Admin;
using Ogham.Application.Interfaces;
using Ogham.Application.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Ogham.Api.Controllers.Admin;

[ApiController]
[Route("api/v1/admin/query-logs")]
[Authorize(Policy = "AdminScope")]
public class QueryLogsController : ControllerBase
{
    private readonly IQueryLogService _queryLogService;

    public QueryLogsController(IQueryLogService queryLogService)
    {
        _queryLogService = queryLogService;
    }

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] string? clientSystemName,
        [FromQuery] string? tag,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        CancellationToken ct = default)
    {
        // Every filter value, including page and pageSize, goes to the service exactly as bound
        // from the query string.
        var filter = new QueryLogFilter(clientSystemName, tag, from, to, page, pageSize);
        var (items, total) = await _queryLogService.ListAsync(filter, ct);

        // Unlike the insights list, the total is sent in the body, with page and pageSize echoed
        // from the request, so a client gets the page count as Total divided by PageSize rounded
        // up; 45 rows at 20 per page is 3 pages.
        var dto = new QueryLogListResponse
        {
            Items = items.Select(i => new QueryLogListItemDto
            {
                Id = i.Id,
                Timestamp = i.Timestamp,
                PatId = i.PatId,
                ClientSystemName = i.ClientSystemName,
                ClientInstanceId = i.ClientInstanceId,
                Situation = i.Situation,
                CandidateCount = i.CandidateCount,
                ReturnedCount = i.ReturnedCount,
                TopFinalScore = i.TopFinalScore,
                TotalLatencyMs = i.TotalLatencyMs,
                Mode = i.Mode
            }).ToList(),
            Total = total,
            Page = page,
            PageSize = pageSize
        };

        return Ok(dto);
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct)
    {
        var detail = await _queryLogService.GetAsync(id, ct);
        // An unknown id gives a bare 404 with no error body, unlike the other admin actions here
        // that send an error message.
        if (detail is null)
            return NotFound();

        // ReturnedInsights keeps the order the service supplies, with each insight's FinalScore,
        // SemanticSimilarity and EffectiveScore; the request filters, PendingOutcomesCount and
        // both latency fields are copied unchanged.
        var dto = new QueryLogDetailDto
        {
            Id = detail.Id,
            Timestamp = detail.Timestamp,
            PatId = detail.PatId,
            ClientSystemName = detail.ClientSystemName,
            ClientInstanceId = detail.ClientInstanceId,
            Situation = detail.Situation,
            FilterTags = detail.FilterTags,
            FilterCategory = detail.FilterCategory,
            FilterStatus = detail.FilterStatus,
            RequestedLimit = detail.RequestedLimit,
            MinEffectiveScore = detail.MinEffectiveScore,
            CandidateCount = detail.CandidateCount,
            ReturnedCount = detail.ReturnedCount,
            ReturnedInsights = detail.ReturnedInsights.Select(i => new QueryLogInsightDto
            {
                InsightId = i.InsightId,
                FinalScore = i.FinalScore,
                SemanticSimilarity = i.SemanticSimilarity,
                EffectiveScore = i.EffectiveScore
            }).ToList(),
            PendingOutcomesCount = detail.PendingOutcomesCount,
            EmbeddingLatencyMs = detail.EmbeddingLatencyMs,
            TotalLatencyMs = detail.TotalLatencyMs,
            Mode = detail.Mode
        };

        return Ok(dto);
    }
}
