/*
 * Announces this application to an identity service once the host has started, by posting its
 * configured name and first listening address to a sync endpoint. Each attempt first waits for the
 * ApplicationStarted signal and then builds the URL and payload from configuration. After one
 * successful send the loop ends and the service stops. Any exception is logged and the whole
 * attempt is retried a minute later, until stopping is requested.
 */
using ZALTEREL.Internal.Common.Helpers.MicroserviceHelpers;
using ZALTEREL.Internal.Common.Helpers.ProxyAdvancedExtensionHelpers;
using ZALTEREL.Internal.Common.Helpers.SessionHelpers;
using ZALTEREL.Internal.Common.Models;
using ZALTEREL.Internal.Common.Models.DTOs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZALTEREL.Internal.Common.Services.BackgroundServices;

public class SyncEndpointsBackgroundService : BackgroundService
{
    private readonly ILogger<SyncEndpointsBackgroundService> _logger;
    private readonly IHostApplicationLifetime _hostApplicationLifetime;
    private readonly IConfiguration _configuration; 
    
    public SyncEndpointsBackgroundService(ILogger<SyncEndpointsBackgroundService> logger,
                                          IHostApplicationLifetime hostApplicationLifetime,
                                          IConfiguration configuration)
    {
        _logger = logger;
        _hostApplicationLifetime = hostApplicationLifetime;
        _configuration = configuration;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // After startup the ApplicationStarted token has already fired, so the callback
                // registered on a later retry runs at once and this wait completes immediately.
                await WaitForApplicationStarted();
                var url = _configuration["IdentityApplicationUrl"]! + _configuration["IdentityPathEndpointSyncAuto"]!;
                
                var applicationUrls = Environment.GetEnvironmentVariable("ASPNETCORE_URLS")?.Split(";");
                var payload = new MicroserviceInfoDto { Name = _configuration["ApplicationName"], Domain = applicationUrls?.Length > 0 ? applicationUrls![0] : null };
                var requestMessage = await HttpMethod.Post.CreateHttpRequestMessage(url, payload, "application/json");

                // A missing or non-numeric SystemTokenLifeTime makes int.Parse throw here, and
                // that is retried like any other failure.
                await requestMessage.SendAsync(new SystemValueDto(), _configuration["SystemEncryptKey"]!, _configuration["SystemEncryptIV"]!, int.Parse(_configuration["SystemTokenLifeTime"]!), default!);
                // Leaves the loop after one successful send, so the announcement is made once per
                // process.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                
                // When stopping is requested during this delay, it throws out of the catch block
                // and ends ExecuteAsync.
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
        }
    }

    private Task WaitForApplicationStarted()
    {
        // RunContinuationsAsynchronously keeps the awaiting loop from resuming inside the host's
        // ApplicationStarted callback.
        var completionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        _hostApplicationLifetime.ApplicationStarted.Register(() => completionSource.TrySetResult());

        return completionSource.Task;
    }
}
