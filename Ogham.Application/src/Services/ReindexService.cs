/*
 * Fills in missing vectors for episodes and then insights, or rebuilds all of them when forced,
 * and writes them back through the database context. A probe embedding runs first, and an
 * exception or an empty vector ends the run with a zeroed result that carries a message. Records
 * are embedded one at a time. A failure on one record is logged and counted without stopping the
 * loop, and each collection is saved once after its own pass.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Ogham.Application.Interfaces;
using Ogham.Domain.Entities;
using System.Diagnostics;

namespace Ogham.Application.Services;

/// <summary>
/// Embeds the text of every episode and insight that is missing a vector (or all of them when forced) and persists the result.
/// Without force, re-running only picks up records that still have no vector.
/// </summary>
public sealed class ReindexService : IReindexService
{
    private readonly IOghamDb _db;
    private readonly IEmbeddingClient _embedder;
    private readonly ILogger<ReindexService> _logger;

    public ReindexService(IOghamDb db, IEmbeddingClient embedder, ILogger<ReindexService> logger)
    {
        _db = db;
        _embedder = embedder;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<ReindexResult> ReindexAsync(CancellationToken ct = default)
        => await ReindexAsync(force: false, ct);

    /// <inheritdoc />
    public async Task<ReindexResult> ReindexAsync(bool force, CancellationToken ct = default)
    {
        // Probe the embedder with a trivial string before enumerating any records. A failing
        // probe or a no-op client short-circuits the whole run, so we never touch the database in vain.
        float[] probe;
        try
        {
            probe = await _embedder.EmbedAsync("probe", ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reindex: embedding probe failed — service unavailable?");
            // The four zeros stand for the indexed counts, the error count and the elapsed time.
            // The message carries the exception text so the caller can see why the probe failed.
            return new ReindexResult(0, 0, 0, 0, $"Embedding service is currently unavailable, please retry: {ex.Message}");
        }
        // An empty vector is how this code recognises a no-op client, so no records are loaded.
        if (probe.Length == 0)
            return new ReindexResult(0, 0, 0, 0,
                "Embedding client is in No-Op mode — set Llm.Enabled = true and provide a valid EmbeddingApiKey.");

        var sw = Stopwatch.StartNew();
        var episodesIndexed = 0;
        var insightsIndexed = 0;
        var errors = 0;

        // With force set, the filter passes every row. All matching records are loaded into memory
        // before any embedding starts.
        var episodes = await _db.Episodes
            .Where(e => force || e.Embedding == null)
            .ToListAsync(ct);
        _logger.LogInformation("Reindex (force={Force}): {Count} episodes to embed.", force, episodes.Count);

        foreach (var episode in episodes)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // This only changes the tracked entity; nothing is written until the save after
                // the loop.
                episode.Embedding = await _embedder.EmbedAsync(EmbeddingText.ForEpisode(episode), ct);
                episodesIndexed++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Reindex: failed to embed episode {Id}.", episode.Id);
                errors++;
            }
        }
        // Saves only if at least one embedding succeeded. For example, if all 10 episodes fail,
        // errors becomes 10 and nothing is written.
        if (episodesIndexed > 0) await _db.SaveChangesAsync(ct);

        var insights = await _db.Insights
            .Where(i => force || i.Embedding == null)
            .ToListAsync(ct);
        _logger.LogInformation("Reindex (force={Force}): {Count} insights to embed.", force, insights.Count);

        foreach (var insight in insights)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                insight.Embedding = await _embedder.EmbedAsync(EmbeddingText.ForInsight(insight), ct);
                insightsIndexed++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Reindex: failed to embed insight {Id}.", insight.Id);
                errors++;
            }
        }
        if (insightsIndexed > 0) await _db.SaveChangesAsync(ct);

        sw.Stop();
        _logger.LogInformation(
            "Reindex complete: {E} episodes, {I} insights, {Err} errors in {Ms}ms.",
            episodesIndexed, insightsIndexed, errors, sw.ElapsedMilliseconds);

        // A null message marks a completed run. Errors combine failures from both passes.
        return new ReindexResult(episodesIndexed, insightsIndexed, errors, sw.ElapsedMilliseconds, null);
    }
}
