/*
 * Hosts every arm configured for a pool, keeping one TheArmService per arm id. Initialize must run
 * before the start, stop and reload methods, because they dereference the heartbeat tracker it
 * creates. StartAll(false) launches a background command listener whose commands call back into
 * the reload and stats methods. StopAll(false) and Stop cancel that listener. The assembliesOnly
 * flag limits a cycle to adding and restarting arms while leaving the listener running.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection.PortableExecutable;
using Misadex.IntegrationHub.ArmService;
using Misadex.IntegrationHub.Models;
using Monitor.Client;
using Serilog;

namespace Misadex.IntegrationHub.PolyArmService;

public class PolyArmService
{
    private readonly PolyArmConfiguration _config;
    private readonly bool _dumpEnv;
    private readonly PolyArmApiClient _apiClient;
    /// <summary>
    /// Keyed by arm id. It is only modified in Initialize; the other methods iterate over it.
    /// </summary>
    private readonly Dictionary<string, TheArmService> _services = new();
    private CancellationTokenSource _ctxCommandListener = new();
    private CancellationTokenSource _ctxHeartbeatTracker = new();
    private BackgroundWorker? _commandListener;
    private readonly ILogger _log;
    private ArmServiceHeartbeatTracker? _heartbeatTracker;
    /// <summary>
    /// Starts as a no-op monitor client until Initialize replaces it with one built from the API's
    /// monitor settings.
    /// </summary>
    private Monitor.Shared.Client.IClientConnection _monitor = Monitor.Client.NoMonitor.Client;

    public PolyArmService(PolyArmConfiguration config, bool dumpEnv)
    {
        _log = Log.ForContext<PolyArmService>()
            .ForContext("ArmId", config.PoolId);
        _config = config;
        _dumpEnv = dumpEnv;
        _apiClient = new PolyArmApiClient(_config.PoolId, _config.PoolApiKey, _config.OrchestratorApiBaseUrl);
    }

    /// <summary>
    /// Can run again after Stop. Cancelled token sources are replaced so that new work does not
    /// start already cancelled.
    /// </summary>
    public async Task Initialize(bool assembliesOnly)
    {
        if (_ctxHeartbeatTracker.IsCancellationRequested)
        {
            _ctxHeartbeatTracker = new CancellationTokenSource();
            _heartbeatTracker = null;
        }
        if (_ctxCommandListener.IsCancellationRequested)
            _ctxCommandListener = new CancellationTokenSource();
        
        // The tracker keeps the token it was made with, so it is made again with a replaced token source.
        _heartbeatTracker ??= new ArmServiceHeartbeatTracker(HeartbeatType.ArmService, 
            _config.PoolId, _config.PoolId, _config.PoolApiKey, 
            _config.OrchestratorApiBaseUrl, _ctxHeartbeatTracker.Token, _config.HeartbeatInterval);
        _heartbeatTracker.Reset();
        _heartbeatTracker.SetAssemblyVersion(typeof(PolyArmService).Assembly.GetName().Version?.ToString() ?? "<Unknown version>");
        _heartbeatTracker.SetMessage($"Initializing arms for poly arm " + _config.PoolId);
        await _heartbeatTracker.SendHeartbeat();
        
        // Load settings
        var arms = await _apiClient.GetArms();

        if (assembliesOnly)
        {
            // Only arms whose ids are not yet hosted are added. Existing services are kept as they
            // are, and arms no longer returned by the API remain in the dictionary.
            arms = arms.Where(p => !_services.ContainsKey(p.Id)).ToList();
        }
        else
        {
            // The old service objects are dropped without being stopped here; stopping them is up
            // to the caller.
            _services.Clear();
        }
        
        // Start instances
        foreach (var arm in arms)
        {
            var srv = new TheArmService(new ArmConfiguration
            {
                ArmId = arm.Id,
                ApiKey = arm.ApiKey,
                OrchestratorApiBaseUrl = _config.OrchestratorApiBaseUrl,
                AssemblyExitTimeoutSeconds = _config.AssemblyExitTimeoutSeconds,
                SecondsBeforeRestartingFailedArm = _config.SecondsBeforeRestartingFailedArm
            }, _dumpEnv, _config.PoolId);
            // Dictionary.Add throws if the API returns the same id twice, which aborts the rest of
            // Initialize.
            _services.Add(arm.Id, srv);
        }

        (_monitor as IDisposable)?.Dispose();
        // The previous monitor is disposed first. Every service, old and new, is then pointed at a
        // connection from the new monitor.
        _monitor = MonitorConnector.Create(await _apiClient.GetMonitorSettings(), _config.PoolId, _log);
        
        foreach (var (id, service) in _services)
        {
            service.MonitorConnection = _monitor.ForSystem(id);
        }
    }
    
    public async Task StartAll(bool assembliesOnly)
    {
        _log.Information($"Starting all arms configured on this poly arm.");
        _heartbeatTracker!.SetMessage($"Initializing arms for poly arm " + _config.PoolId);
        await _heartbeatTracker.SendHeartbeat();
        // Arms start concurrently. A failure is logged per arm and does not stop the others from
        // starting.
        await Parallel.ForEachAsync(_services, async (service, _) =>
        {
            try
            {
                await service.Value.Start(assembliesOnly);
            }
            catch (Exception e)
            {
                _log.Error(e, "Failed to start arm " + service.Key);
            }
        });
        
        if (!assembliesOnly)
        {
            _ctxCommandListener = new();
            _commandListener = new();
            // BackgroundWorker runs this async handler only up to its first await. The command
            // callback blocks the stream loop with Wait until the handler finishes, so commands
            // are handled one at a time.
            _commandListener.DoWork += async (_, _) =>
                await _apiClient.ListenForCommands(command => commandHandler(command).Wait(), _ctxCommandListener.Token);
            _commandListener.RunWorkerAsync();   
        }
    }

    public async Task StopAll(bool assembliesOnly)
    {
        _log.Information($"Stopping all arms.");
        _heartbeatTracker!.SetMessage($"Stopping arms for poly arm " + _config.PoolId);
        await _heartbeatTracker.SendHeartbeat();        
        
        if (!assembliesOnly)
        {
            // _commandListener is only set by StartAll(false), so calling this without it throws
            // NullReferenceException.
            await _ctxCommandListener.CancelAsync();
            // A fresh source is stored so the next StartAll or Initialize begins with an
            // uncancelled token.
            _ctxCommandListener = new CancellationTokenSource();
            _commandListener!.Dispose();
        }
        
        await Parallel.ForEachAsync(_services, async (service, _) =>
        {
            try
            {
                await service.Value.Stop(assembliesOnly);
                
            }
            catch (Exception e)
            {
                _log.Error(e, "Failed to stop arm " + service.Key);
            }
        });
        
        _heartbeatTracker.SetStopped();
        await _heartbeatTracker.SendHeartbeat();    
    }

    public async Task Stop()
    {
        await StopAll(false);
        
        // StopAll left a new, uncancelled source in place, so it is cancelled here as well. The
        // heartbeat tracker's token is cancelled too, and Initialize will rebuild the tracker.
        if (!_ctxCommandListener.IsCancellationRequested)
            await _ctxCommandListener.CancelAsync();
        if (!_ctxHeartbeatTracker.IsCancellationRequested)
            await _ctxHeartbeatTracker.CancelAsync();
    }

    public async Task ReloadAll()
    {
        _log.Information($"Reloading all arms on this poly arm.");
        _heartbeatTracker!.SetMessage($"Reloading arms on poly arm " + _config.PoolId);
        await _heartbeatTracker.SendHeartbeat();
        // Unlike start and stop, reloads run one arm at a time.
        foreach (var service in _services)
        {
            try
            {
                await service.Value.Reload();
            }
            catch (Exception e)
            {
                _log.Error(e, "Failed to reload arm " + service.Key);
            }
        }
    }

    public async Task ReportStats()
    {
        _log.Information($"Invoking ReportStats on all arms.");
        foreach (var service in _services)
        {
            try
            {
                await service.Value.ReportStats();
            }
            catch (Exception e)
            {
                _log.Error(e, "Failed to report stats for arm " + service.Key);
            }
        }
    }

    /// <summary>
    /// Runs on the listener thread. It reports the command in a heartbeat before acting on it.
    /// </summary>
    private async Task commandHandler(GetArmCommand cmd)
    {
        _log.Information($"Got command {cmd.Id}: {cmd.Command}");
        _heartbeatTracker!.SetMessage($"Got command {cmd.Id}: {cmd.Command}");
        _heartbeatTracker!.TrackCommand(cmd);
        await _heartbeatTracker.SendHeartbeat();
        switch (cmd.Command)
        {
            case CommandType.ReloadConfiguration:
                _log.Information("Checking for changes and restarting all arms.");
                // The assembliesOnly cycle leaves the command listener, which is running this
                // handler, untouched. It restarts the existing arms and adds any new ones returned
                // by the API.
                await StopAll(true);
                await Initialize(true);
                await StartAll(true);
                break;
            case CommandType.ReloadArms:
                _log.Information("Calling reload on all arms.");
                await ReloadAll();
                break;
            case CommandType.ReportArmStats:
                _log.Information("Report all arm stats.");
                await ReportStats();
                break;
        }
    }
}
