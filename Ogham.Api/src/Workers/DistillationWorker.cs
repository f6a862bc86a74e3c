/*
 * Runs a background loop that moves episodes from Pending through Processing to Done. Each pass
 * first returns long-stuck Processing episodes to Pending, then distils eligible Pending episodes
 * one at a time. Each episode's status is saved before and after its work, and a failure puts it
 * back to Pending for a later pass. Each step creates its own DI scope, so every pass uses a fresh
 * DbContext. Thresholds are reread from the shared config on every pass, but the loop interval is
 * read only once.
 */
using Microsoft.EntityFrameworkCore;
using Ogham.Application.Configuration;
using Ogham.Application.Interfaces;
using Ogham.Domain.Enums;
using Ogham.Infrastructure.Persistence;

namespace Ogham.Api.Workers;

public sealed class DistillationWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly OghamConfig          _config;
    private readonly ILogger<DistillationWorker> _logger;

    public DistillationWorker(
        IServiceScopeFactory scopeFactory,
        OghamConfig config,
        ILogger<DistillationWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _config = config;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Read once at start. A later change to WorkerIntervalSeconds does not alter the delay of
        // the running loop.
        var interval = TimeSpan.FromSeconds(_config.Distillation.WorkerIntervalSeconds);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Recovery runs first, so recovered episodes old enough for the protection window
                // can be processed in the same pass.
                await RecoverStaleJobsAsync(stoppingToken);
                await ProcessPendingJobsAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                // An error is logged and the loop continues after the normal delay.
                _logger.LogError(ex, "Distillation worker error — retrying in {Interval}s",
                    _config.Distillation.WorkerIntervalSeconds);
            }

            await Task.Delay(interval, stoppingToken);
        }
    }

    private async Task RecoverStaleJobsAsync(CancellationToken ct)
    {
        using var scope   = _scopeFactory.CreateScope();
        var       db      = scope.ServiceProvider.GetRequiredService<OghamDbContext>();

        // Age is measured from CreatedAt. With a threshold of 30, any Processing episode created
        // more than 30 minutes ago is reset to Pending.
        var threshold = DateTime.UtcNow.AddMinutes(-_config.Distillation.StaleProcessingThresholdMinutes);
        var staleJobs = await db.Episodes
            .Where(e => e.DistillationStatus == DistillationStatus.Processing &&
                        e.CreatedAt < threshold)
            .ToListAsync(ct);

        if (staleJobs.Count > 0)
        {
            foreach (var ep in staleJobs)
                ep.DistillationStatus = DistillationStatus.Pending;

            await db.SaveChangesAsync(ct);
            _logger.LogWarning("Recovered {Count} stale distillation job(s).", staleJobs.Count);
        }
    }

    private async Task ProcessPendingJobsAsync(CancellationToken ct)
    {
        using var scope              = _scopeFactory.CreateScope();
        var       db                 = scope.ServiceProvider.GetRequiredService<OghamDbContext>();
        var       distillationService = scope.ServiceProvider.GetRequiredService<IDistillationService>();

        // With a window of 5, an episode created 3 minutes ago waits for a later pass.
        var protectionCutoff = DateTime.UtcNow.AddMinutes(-_config.Distillation.ProtectionWindowMinutes);

        var pending = await db.Episodes
            .Where(e => e.DistillationStatus == DistillationStatus.Pending &&
                        e.CreatedAt <= protectionCutoff)
            .ToListAsync(ct);

        foreach (var episode in pending)
        {
            // Stops between episodes. The episode in progress is not interrupted by this check.
            if (ct.IsCancellationRequested) break;

            try
            {
                // Saved before distilling so that an interrupted run leaves the episode in
                // Processing, where RecoverStaleJobsAsync can find it.
                episode.DistillationStatus = DistillationStatus.Processing;
                await db.SaveChangesAsync(ct);

                var sw = System.Diagnostics.Stopwatch.StartNew();
                await distillationService.DistillAsync(episode, ct);
                sw.Stop();

                episode.DistillationStatus = DistillationStatus.Done;
                await db.SaveChangesAsync(ct);

                _logger.LogInformation("Distilled episode {EpisodeId} → insight(s) in {ElapsedMs}ms",
                    episode.Id, sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to distil episode {EpisodeId}.", episode.Id);
                // If this save throws too, the exception leaves the method and ends the pass in
                // ExecuteAsync's catch.
                episode.DistillationStatus = DistillationStatus.Pending; // reset for retry
                await db.SaveChangesAsync(ct);
            }
        }
    }
}
