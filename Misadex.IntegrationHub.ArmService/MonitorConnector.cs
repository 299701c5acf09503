/*
 * Fetches Monitor connection settings from the Ork over HTTP and turns them into a client for
 * reporting. FetchSettings logs a warning and returns null on a non-success status or on any
 * failure except a cancellation the caller requested. Create accepts that nullable result, so its
 * output can be passed straight in. Create falls back to NoMonitor.Client when settings are
 * missing or disabled, or when the factory throws, instead of propagating the error.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Misadex.IntegrationHub.Models;
using Monitor.Client;
using Monitor.Shared.Client;
using Serilog;

namespace Misadex.IntegrationHub.ArmService;

/// <summary>
/// The Monitor client that this Arm reports to, fetched from the Ork.
/// </summary>
public static class MonitorConnector
{
    /// <summary>
    /// Fetch the Monitor connection settings from the Ork. Null if they could not be fetched.
    /// </summary>
    public static async Task<GetMonitorSettingsResponse?> FetchSettings(HttpClient orkClient, string path, ILogger log, CancellationToken ct = default)
    {
        try
        {
            // The response is disposed when the method exits, after its body has been read.
            using var response = await orkClient.GetAsync(path, ct);
            if (response.IsSuccessStatusCode)
            {
                // A success response whose JSON body is the literal null also yields null here.
                return await response.Content.ReadFromJsonAsync<GetMonitorSettingsResponse>(ct);
            }

            log.Warning("Could not fetch Monitor settings from {Path}: {StatusCode}", path, response.StatusCode);
        }
        catch (Exception x) when (x is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets a cancellation requested through ct propagate, while other
            // cancellations, such as an HttpClient timeout, are logged here as ordinary failures.
            log.Warning(x, "Could not fetch Monitor settings from {Path}", path);
        }

        return null;
    }

    /// <summary>
    /// The Monitor client to use. A no-op client if Monitor is not configured and enabled.
    /// </summary>
    public static IClientConnection Create(GetMonitorSettingsResponse? settings, string systemName, ILogger log)
    {
        if (settings == null)
        {
            log.Information("No Monitor settings from the Ork. Not reporting");
            return NoMonitor.Client;
        }

        if (!settings.Enabled)
        {
            log.Information("Monitor is not enabled for this installation. Not reporting");
            return NoMonitor.Client;
        }

        try
        {
            // Enabled is set to true because the disabled case has already returned; no Microsoft
            // logger is passed to the factory.
            var client = MonitorClientFactory.CreateMonitorClient(
                new MonitorClientOptions
                {
                    Enabled = true,
                    Url = settings.Url,
                    ApplicationName = settings.ApplicationName,
                    SystemName = systemName,
                    ClientKey = settings.ClientKey
                }, (Microsoft.Extensions.Logging.ILogger?)null, "Monitor");

            log.Information("Reporting to Monitor at {Url} as {ApplicationName}/{SystemName}", settings.Url, settings.ApplicationName, systemName);
            return client;
        }
        catch (Exception x)
        {
            // Only the exception message is logged, not the stack trace.
            log.Warning("Monitor is enabled, but its settings are incomplete. Not reporting. {Reason}", x.Message);
            return NoMonitor.Client;
        }
    }
}
