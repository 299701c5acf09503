/*
 * Pulls arm definitions, monitor settings and commands from the orchestrator API, authenticating
 * each call with an id/key header. GetArms and MarkCommandProcessed go through the shared retry
 * handler. ListenForCommands holds a server-sent-event stream open on a second client and
 * reconnects after failures. Each command is passed to the caller's callback and then acknowledged
 * with a PUT.
 */
using Misadex.IntegrationHub.ArmService;
using Misadex.IntegrationHub.Models;
using Misadex.IntegrationHub.Models.ExternalArms;
using Serilog;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Net.ServerSentEvents;
using System.Text.Json;

namespace Misadex.IntegrationHub.PolyArmService;

public class PolyArmApiClient : HttpClient
{
    public PolyArmApiClient(string polyArmId, string apiKey, string orchestratorApiBaseUrl)
    {
        _polyArmId = polyArmId;
        _apiKey = apiKey;
        _orchestratorApiBaseUrl = orchestratorApiBaseUrl;
        // These arguments repeat the handler's own defaults.
        _retry = new (maxRetries: 20, firstHalfSeconds: 30, secondHalfBase: 2.5);

        BaseAddress = new (orchestratorApiBaseUrl);
        DefaultRequestHeaders.Add("Accept", "application/json");
        // The id and key are joined with "||" into a single header value.
        DefaultRequestHeaders.Add("X-API-Key", $"{polyArmId}||{apiKey}");
    }

    public async Task<List<PolyArmGetArmsResponse>> GetArms()
    {
        var response = await _retry.Request(
            async () => await GetAsync("/polyarm/arms") 
                        ?? throw new InvalidOperationException(),
            "/polyarm/arms");
        // A JSON body of null is treated as an error rather than returned as an empty list.
        return await response.Content.ReadFromJsonAsync<List<PolyArmGetArmsResponse>>() 
               ?? throw new InvalidOperationException();
    }

    public async Task<GetMonitorSettingsResponse> GetMonitorSettings()
    {
        return await MonitorConnector.FetchSettings(this, "/polyarm/monitor", Serilog.Log.ForContext<PolyArmApiClient>());
    }

    public async Task ListenForCommands(Func<GetArmCommand, Task> callback, CancellationToken ct = default)
    {
        var retryDelay = CommandStream.FirstRetryDelay;
            
        // A separate client is used so the stream can use an infinite timeout; HttpClient's
        // default timeout would cut off a long-lived connection. The client reuses the same
        // credentials and base URL.
        using var client = new PolyArmApiClient(_polyArmId, _apiKey, _orchestratorApiBaseUrl)
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
            
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var stream = await client.GetStreamAsync("/polyarm/command", ct);
                    
                var parser = SseParser.Create(stream, (_, bytes) => CommandStream.Parse(bytes));

                await foreach (var item in parser.EnumerateAsync(ct))
                {
                    // Events with no data are skipped. Add returns false for an id that is already
                    // being handled, so a command redelivered while in flight is ignored.
                    if (item.Data is not null && commandsProcessing.Add(item.Data.Id))
                    {
                        try
                        {
                            await callback(item.Data);
                        }
                        finally
                        {
                            // The command is acknowledged and released even when the callback
                            // throws. That exception then leaves the read loop, and the catch
                            // below reconnects the stream.
                            await MarkCommandProcessed(item.Data.Id);
                            commandsProcessing.Remove(item.Data.Id);
                        }

                        retryDelay = CommandStream.FirstRetryDelay;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception e)
            {
                Log.Warning("Stream interrupted: " + e.Message);
                // A stop during the wait ends the loop instead of throwing out of the listener.
                await Task.Delay(retryDelay, ct).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }
        }
    }

    /// <summary>
    /// Sends a PUT with no body. Non-success responses are retried, but after the final attempt the
    /// response is discarded.
    /// </summary>
    public async Task MarkCommandProcessed(string cmdId)
    {
        await _retry.Request(
            async () => await PutAsync("/polyarm/command/" + cmdId, null),
            "/polyarm/command/" + cmdId);
    }

    private readonly string _polyArmId;
    private readonly string _apiKey;
    private readonly string _orchestratorApiBaseUrl;
    /// <summary>
    /// Static, so the duplicate check is shared by every client instance in the process, including
    /// the stream client made in ListenForCommands.
    /// </summary>
    private static readonly ConcurrentHashSet<string> commandsProcessing = [];
    private readonly ApiRequestRetryHandler _retry;
}
