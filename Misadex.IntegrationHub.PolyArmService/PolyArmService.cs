using System.ComponentModel;
using Misadex.IntegrationHub.ArmService;
using Misadex.IntegrationHub.ArmService.SelfUpdate;
using Misadex.IntegrationHub.Models;
using Monitor.Client;
using Monitor.Shared.Client;
using Serilog;

namespace Misadex.IntegrationHub.PolyArmService;

public class PolyArmService
{
    private readonly PolyArmConfiguration _config;
    private Monitor.Shared.Client.IClientConnection _monitor = NoMonitor.Client;
    private readonly bool _dumpEnv;
    private readonly HostSelfUpdate? _selfUpdate;
    private readonly PolyArmApiClient _apiClient;
    private BackgroundWorker? _commandListener;
    private readonly Dictionary<string, TheArmService> _services = new();
    private readonly ILogger _log;
    // The arms as they were last fetched from the IntegrationHub, keyed by their ids. Releasing a stale
    // arm compares the freshly fetched arms against this, so an arm is also recognized as stale when its
    // API key or its enabled flag changed without its id changing.
    private readonly Dictionary<string, PolyArmGetArmsResponse> _hostedAs = new();
    private CancellationTokenSource _ctxCommandListener = new();
    private CancellationTokenSource _ctxHeartbeatTracker = new();
    private ArmServiceHeartbeatTracker? _heartbeatTracker;
    
    public PolyArmService(PolyArmConfiguration config, bool dumpEnv, HostSelfUpdate? selfUpdate = null)
    {
        _log = Log.ForContext<PolyArmService>().ForContext("ArmId", config.PoolId);
        _config = config;
        _dumpEnv = dumpEnv;
        _selfUpdate = selfUpdate;
        _apiClient = new PolyArmApiClient(_config.PoolId, _config.PoolApiKey, _config.OrchestratorApiBaseUrl);
    }
    
    public async Task Initialize(bool assembliesOnly)
    {
        // A tracker made with a cancelled token sends nothing, so a new one is made with the new token.
        if(_ctxHeartbeatTracker.IsCancellationRequested)
        {
            _ctxHeartbeatTracker = new CancellationTokenSource();
            _heartbeatTracker = null;
        }
        if(_ctxCommandListener.IsCancellationRequested)
            _ctxCommandListener = new CancellationTokenSource();
        
        _heartbeatTracker ??= new ArmServiceHeartbeatTracker(
            HeartbeatType.PolyArmService,
            _config.PoolId,
            _config.PoolId,
            _config.PoolApiKey,
            _config.OrchestratorApiBaseUrl,
            _ctxHeartbeatTracker.Token,
            _config.HeartbeatInterval,
            Misadex.IntegrationHub.ArmService.HostRecovery.EndForRestart,
            selfUpdate: _selfUpdate);
        _heartbeatTracker.Reset();
        _heartbeatTracker.SetMessage($"Initializing arms for poly arm {_config.PoolId}");
        // Beat before the potentially slow fetch below, so the orchestrator can see this poly arm.
        await _heartbeatTracker.SendHeartbeat();

        var arms = await _apiClient.GetArms();

        if (assembliesOnly)
        {
            // The set of arms may have changed. So reconcile against the fresh fetch. Arms that
            // stayed configured keep their running instance.
            await releaseStaleArms(arms, stopFirst: false);
            addNewArms(arms);
        }
        else
        {
            // A full initialize discards the instances without stopping or releasing them.
            _services.Clear();
            _hostedAs.Clear();
            addNewArms(arms);
        }

        (_monitor as IDisposable)?.Dispose();

        var monitorSettings = await _apiClient.GetMonitorSettings();

        _monitor = MonitorConnector.Create(monitorSettings, _config.PoolId, _log);
        foreach (var (id, svc) in _services)
            svc.MonitorConnection = _monitor.ForSystem(id);
    }

    // Releases the arms that are no longer in the freshly fetched arms: those that were removed from the
    // poly arm, and those whose API key or enabled flag changed. Released services are removed so that
    // addNewArms will pick up the new arms with the new API keys and start the enabled ones.
    private async Task releaseStaleArms(IEnumerable<PolyArmGetArmsResponse> arms, bool stopFirst)
    {
        // ToDictionary throws ArgumentException if the fetch lists the same id twice, and that
        // aborts the whole reconcile.
        var listed = arms.ToDictionary(a => a.Id);
        // Iterates a copy, because entries are removed from _services inside the loop.
        foreach (var (armId, svc) in _services.ToList())
        {
            // The indexer relies on _hostedAs holding every key of _services: addNewArms,
            // releaseStaleArms and the full Initialize always change the two together. Otherwise
            // this throws KeyNotFoundException.
            var previous = _hostedAs[armId];
            if (!listed.TryGetValue(armId, out var current))
                _log.Information($"Arm {armId} is no longer on this poly arm. Releasing it.");
            else if (current.ApiKey != previous.ApiKey)
                _log.Information($"Arm {armId} has a new API key. Releasing it to start it again with the new key.");
            else if (current.Enabled != previous.Enabled)
                _log.Information($"Arm {armId} has been {(current.Enabled ? "enabled" : "disabled")}. Releasing it to start it again.");
            else
                continue;

            try
            {
                // Only arms enabled at the last fetch were started, so only those are stopped.
                // Initialize passes false because the Restart command already stopped all arms.
                if (stopFirst && previous.Enabled)
                    await svc.Stop(true);
                await svc.Release();
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"Failed to release arm {armId}");
            }

            // The arm is dropped even if releasing it failed, so addNewArms will create a fresh
            // instance for it.
            _services.Remove(armId);
            _hostedAs.Remove(armId);
        }
    }
    
    // Adds the arms this poly arm does not yet run. Returns the added arms, because they are the ones
    // whose MonitorConnection ReloadAll has to set, since Initialize only set it on the arms it found.
    private List<string> addNewArms(IEnumerable<PolyArmGetArmsResponse> arms)
    {
        var added = new List<string>();
        foreach (var a in arms.Where(a => !_services.ContainsKey(a.Id)))
        {
            _services.Add(a.Id, new TheArmService(new ArmConfiguration
            {
                ArmId = a.Id,
                ApiKey = a.ApiKey,
                OrchestratorApiBaseUrl = _config.OrchestratorApiBaseUrl,
                AssemblyExitTimeoutSeconds = _config.AssemblyExitTimeoutSeconds,
                SecondsBeforeRestartingFailedArm = _config.SecondsBeforeRestartingFailedArm
            }, _dumpEnv, _config.PoolId));
            _hostedAs[a.Id] = a;
            added.Add(a.Id);
        }
        return added;
    }

    private async Task commandHandler(GetArmCommand cmd)
    {
        _log.Information($"Got command {cmd.Id}: {cmd.Command}");
        _heartbeatTracker!.SetMessage($"Got command {cmd.Id}: {cmd.Command}");
        // Tracked before the heartbeat so that this heartbeat already reports the command.
        _heartbeatTracker.TrackCommand(cmd);
        await _heartbeatTracker.SendHeartbeat();
        switch (cmd.Command)
        {
            // All three steps pass assembliesOnly: true so the command listener keeps running.
            // This handler itself runs inside that listener.
            case CommandType.Restart: //update and restart
                _log.Information("Checking for changes and restarting all arms.");
                await this.StopAll(assembliesOnly: true);
                await Initialize(assembliesOnly: true);
                await StartAll(assembliesOnly: true);
                break;
            case CommandType.Reload: //reload
                _log.Information("Calling reload on all arms.");
                await ReloadAll();
                break;
            case CommandType.ReportStats: //report stats
                _log.Information("Report all arm stats.");
                await ReportStats();
                break;
            case CommandType.UpdateHost: //update the poly arm application itself
                // Null when the host was not started by its launcher.
                if (_selfUpdate == null)
                    _log.Warning("Ignoring UpdateHost: this poly arm was not started by its launcher");
                else
                    _selfUpdate.Begin(_heartbeatTracker);
                break;
            // Other commands get only the log entry and heartbeat above.
            default:
                break;
        }
    }
    
    public async Task StartAll(bool assembliesOnly)
    {
        _log.Information("Starting all arms configured on this poly arm.");
        _heartbeatTracker!.SetMessage($"Initializing arms for poly arm {_config.PoolId}");
        await _heartbeatTracker.SendHeartbeat();
        // Each arm's failure is caught and logged, so one arm failing to start neither stops the
        // others nor fails the loop.
        await Parallel.ForEachAsync(_services.Where(s => _hostedAs[s.Key].Enabled), async (service, _) =>
        {
            try
            {
                await service.Value.Start(assembliesOnly);
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"Failed to start arm {service.Key}");
            }
        });

        // The command listener is started only on a full start, and StopAll cancels it only on a
        // full stop.
        if (!assembliesOnly)
        {
            _ctxCommandListener = new CancellationTokenSource();
            _commandListener = new BackgroundWorker();
            _commandListener.DoWork += async (_, _) =>
            {
                await _apiClient.ListenForCommands(commandHandler, _ctxCommandListener.Token);
            };
            _commandListener.RunWorkerAsync();
        }
    }

    public async Task StopAll(bool assembliesOnly)
    {
        _log.Information("Stopping all arms.");
        _heartbeatTracker!.SetMessage($"Stopping arms for poly arm {_config.PoolId}");
        await _heartbeatTracker.SendHeartbeat();
        if(!assembliesOnly)
        {
            await _ctxCommandListener.CancelAsync();
            _ctxCommandListener = new CancellationTokenSource();
            // A full StopAll requires an earlier StartAll(assembliesOnly: false); otherwise
            // _commandListener is null here.
            _commandListener!.Dispose();
        }
        await Parallel.ForEachAsync(_services, async (service, _) =>
        {
            try
            {
                await service.Value.Stop(assembliesOnly);
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"Failed to stop arm {service.Key}");
            }
        });
        // Marked stopped only after every arm's stop has finished.
        _heartbeatTracker.SetStopped();
        await _heartbeatTracker.SendHeartbeat();
    }

    public async Task Stop()
    {
        await StopAll(assembliesOnly: false);
        // StopAll left a fresh, uncancelled source here. Cancelling it makes Initialize see a
        // cancelled source and create a new one on the next start.
        if (!_ctxCommandListener.IsCancellationRequested)
            await _ctxCommandListener.CancelAsync();
        if (!_ctxHeartbeatTracker.IsCancellationRequested)
            await _ctxHeartbeatTracker.CancelAsync();
    }

    public async Task ReloadAll()
    {
        _log.Information("Picking up changes and reloading all arms on this poly arm.");
        _heartbeatTracker!.SetMessage($"Reloading arms on poly arm {_config.PoolId}");
        await _heartbeatTracker.SendHeartbeat();
        // Stays empty if the fetch fails, so then no arm is treated as new and only reloads apply.
        var added = new List<string>();
        try
        {
            // The poly arm's set of arms may itself have changed.
            // So pick the arms changes up from the IntegrationHub before reloading the ones that remain.
            var arms = await _apiClient.GetArms();
            await releaseStaleArms(arms, stopFirst: true);
            added = addNewArms(arms);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Could not fetch the arms of this poly arm. Reloading the arms it runs without picking up changes to which arms they are.");
        }
        foreach (var (armId, svc) in _services)
        {
            try
            {
                // New arms need the monitor connection Initialize never gave them, and a start.
                // Kept arms are reloaded only if enabled; disabled ones are left as they are.
                if (added.Contains(armId))
                {
                    svc.MonitorConnection = _monitor.ForSystem(armId);
                    if (_hostedAs[armId].Enabled)
                        await svc.Start(assembliesOnly: true);
                }
                else if (_hostedAs[armId].Enabled)
                {
                    await svc.Reload();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"Failed to reload arm {armId}");
            }
        }
    }

    public async Task ReportStats()
    {
        _log.Information("Invoking ReportStats on all arms.");
        // Sequential, and each failure is logged so the remaining arms still report.
        foreach (var service in _services)
        {
            try
            {
                await service.Value.ReportStats();
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"Failed to report stats for arm {service.Key}");
            }
        }
    }
}
