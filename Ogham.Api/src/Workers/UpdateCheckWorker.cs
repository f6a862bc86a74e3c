/*
 * Calls UpdateService.CheckAsync on a schedule: first after the configured startup delay, then
 * once per interval until the host stops. Both settings are read once at start and clamped to at
 * least 0 seconds and 1 hour. Cancellation from stopping the host ends the worker without logging.
 */
using Ogham.Api.Services;
using Ogham.Application.Configuration;

namespace Ogham.Api.Workers;

public sealed class UpdateCheckWorker : BackgroundService
{
    private readonly UpdateService      _updateService;
    private readonly OghamConfig        _config;

    public UpdateCheckWorker(UpdateService updateService, OghamConfig config)
    {
        _updateService = updateService;
        _config        = config;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var startupDelay = TimeSpan.FromSeconds(Math.Max(0, _config.Updates.StartupDelaySeconds));
        // For example, a CheckIntervalHours of 0 still waits one hour between checks.
        var interval     = TimeSpan.FromHours(Math.Max(1, _config.Updates.CheckIntervalHours));

        try
        {
            // The startup delay is also cancellable, so the host can stop before the first check.
            await Task.Delay(startupDelay, stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                await _updateService.CheckAsync(stoppingToken);
                await Task.Delay(interval, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
