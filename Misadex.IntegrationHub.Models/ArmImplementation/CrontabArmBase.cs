using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Misadex.IntegrationHub.Models.ArmImplementation;

/// <summary>
/// Base class for ARMs that kicks of some task on a timer (according to the crontab expression) 
/// </summary>
/// <typeparam name="TConfig">The ARM runtime configuration</typeparam>
public abstract class CrontabArmBase<TConfig>: IArm where TConfig : CrontabArmBaseConfig
{
    /// <summary>
    /// _ctx is the token for the API client and heartbeat tracker. _timerCts only interrupts the
    /// worker's waits, so Stop can end the loop while the final heartbeat can still be sent.
    /// </summary>
    private CancellationTokenSource _ctx = new();
    private CancellationTokenSource _timerCts = new();
    private BackgroundWorker _worker = new();
    private CronScheduler _cronScheduler = new();

    /// <summary>
    /// The heartbeat tracker reporting the ARM state to the ORK
    /// </summary>
    protected ArmHeartbeatTracker HeartbeatTracker = null!;

    /// <summary>
    /// Create a debug configuration for the ARM 
    /// </summary>
    public abstract ArmStaticConfiguration GetDebugConfiguration();
        
    /// <summary>
    /// The ORK API REST client. Only accessible when Worker_RunAsync is running.
    /// </summary>
    protected OrkApiClient ApiClient { get; private set; } = null!;
        
    /// <summary>
    /// The ARM configuration retrieved from the ORK
    /// </summary>
    protected TConfig Config { get; private set; } = null!;
    
    /// <summary>
    /// The supplied ARM static configuration
    /// </summary>
    protected ArmStaticConfiguration StaticConfig { get; private set; }  = null!;
    
    /// <summary>
    /// Called when the ARM has been started
    /// </summary>
    protected virtual async Task OnStarted() => await Task.CompletedTask;
    
    /// <summary>
    /// Called when the ARM is about to stop
    /// </summary>
    protected virtual async Task OnStopping() => await Task.CompletedTask;
    
    /// <summary>
    /// Called when an ARM has been fully reloaded (after Reload())
    /// </summary>
    protected virtual async Task OnReloaded() => await Task.CompletedTask;

    /// <summary>
    /// Called from within a worker thread. This method is executed according to the crontab expression in Config.
    /// </summary>
    protected abstract Task DoWork();
    
    /// <summary>
    /// Optional method for the ARM to report some stats
    /// </summary>
    public virtual async Task<string> ReportStats() => await Task.FromResult(string.Empty);

    /// <summary>
    /// Workflow for executing a task on a crontab cadence (polling checks etc.)
    /// </summary>
    private async Task worker()
    {
        // CancellationPending does not wake a pending Task.Delay; the loop exits promptly only
        // because _timerCts cancels the wait.
        while (!_worker.CancellationPending)
        {
            var now = DateTime.Now;
            if (_cronScheduler.NextRun == null)
                _cronScheduler.CalculateNextRun(Config.CrontabExpressions);

            // A null NextRun compares false here, so nothing runs while no schedule matches.
            if (_cronScheduler.NextRun <= now)
            {
                try
                {
                    await DoWork();
                }
                catch (Exception e)
                {
                    Log.Error(e, "An error occurred in '" + GetType().Name + "' worker");
                }
                finally
                {
                    // This is recalculated in finally so a failing DoWork still advances the
                    // schedule. Because the search starts from the minute after now, slots that
                    // pass during a long run are skipped, not caught up.
                    _cronScheduler.CalculateNextRun(Config.CrontabExpressions);
                }
            }

            if (_cronScheduler.NextRun != null)
            {
                // This can be zero or negative when DoWork overran. The loop then re-checks
                // immediately without waiting.
                var delayTimeSpan = _cronScheduler.NextRun.Value - DateTime.Now;
                if (delayTimeSpan > TimeSpan.Zero)
                {
                    try
                    {
                        await Task.Delay(delayTimeSpan, _timerCts.Token);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                }
            }
            else
            {
                try
                {
                    // When no run is scheduled, the schedule is recomputed once a minute from the
                    // same Config.CrontabExpressions.
                    await Task.Delay(TimeSpan.FromMinutes(1), _timerCts.Token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Start the ARM
    /// </summary>
    public async Task Start(ArmStaticConfiguration config)
    {
        // The token sources are recreated only if they were cancelled, so Start works again after
        // Stop (see Reload).
        StaticConfig = config;
        if(_ctx.IsCancellationRequested)
            _ctx = new CancellationTokenSource();
        
        if(_timerCts.IsCancellationRequested)
            _timerCts = new CancellationTokenSource();
        
        _worker = new BackgroundWorker();
        // A new schedule, so the worker reckons the next run from the configuration fetched below.
        _cronScheduler = new CronScheduler();

        ApiClient = config.CreateApiClient(_ctx.Token);
        // If fetching the config throws, Start fails before the heartbeat tracker or the worker
        // exists.
        Config = await ApiClient.GetConfig<TConfig>();
        HeartbeatTracker = config.CreateHeartbeatTracker(_ctx.Token);
        _worker.WorkerSupportsCancellation = true;
        // Blocking here keeps the BackgroundWorker busy until the loop ends. An escaping exception
        // reaches RunWorkerCompleted wrapped in an AggregateException.
        _worker.DoWork += (_, _) => worker().Wait();
        _worker.RunWorkerCompleted += (_, args) =>
        {
            // The fatal path sends a Stopped heartbeat before raising UnhandledException.
            if (args.Error != null && !args.Cancelled)
                OnUnhandledException(args.Error, true);
        };

        try
        {
            // Failures in OnStarted are logged only, so the worker still starts and the "Started"
            // heartbeat is still sent.
            await OnStarted();
        }
        catch (Exception e)
        {
            Log.Error(e, "Unhandled error occurred in OnStarted");
        }
        _worker.RunWorkerAsync();
        HeartbeatTracker.SetMessage("Started");
        await HeartbeatTracker.SendHeartbeat();
    }

    public async Task Stop()
    {
        try
        {
            await OnStopping();
        }
        catch (Exception e)
        {
            Log.Error(e, "Unhandled error occurred in OnStopping");
        }
        
        // The Stopped heartbeat goes out before any cancellation, while _ctx is still live.
        HeartbeatTracker.SetStopped();
        await HeartbeatTracker.SendHeartbeat();
        
        await _timerCts.CancelAsync();
        _worker.CancelAsync();
        var timeoutCounter = 0;
        // This polls once a second and throws TimeoutException after about 32 polls. The throw
        // leaves the worker undisposed and _ctx uncancelled.
        while (_worker.IsBusy)
        {
            await Task.Delay(1000, _ctx.Token);
            if (timeoutCounter++ > 30)
                throw new TimeoutException("Could not stop workers within 30 seconds");
        }

        try
        {
            _worker.Dispose();
        }
        catch (Exception e)
        {
            Log.Error(e, "Error disposing worker");
        }

        try
        {
            ApiClient.Dispose();
        }
        catch (Exception e)
        {
            Log.Error(e, "Error disposing apiClient");
        }

        // _ctx is cancelled last, after the final heartbeat and the disposals, since the client
        // and tracker were built with its token.
        if (!_ctx.IsCancellationRequested)
            await _ctx.CancelAsync();
    }

    /// <summary>
    /// Stop an re-start this ARM (to pick up new configuration)
    /// </summary>
    public async Task Reload()
    {
        // The stored static configuration is reused, while the ORK configuration is fetched again
        // in Start. OnReloaded runs after OnStarted.
        await Stop();
        await Start(StaticConfig);
        try
        {
            await OnReloaded();
        }
        catch (Exception e)
        {
            Log.Error(e, "Unhandled error occurred in OnReloaded");
        }
    }

    

    public event UnhandledExceptionEventHandler? UnhandledException;

    private void OnUnhandledException(Exception? exception, bool isFatal)
    {
        if (isFatal)
        {
            // This blocks synchronously because it runs from the RunWorkerCompleted event handler.
            HeartbeatTracker.SetMessage("Fatal error: " + exception);
            HeartbeatTracker.SetStopped();
            HeartbeatTracker.SendHeartbeat().GetAwaiter().GetResult();
        }
        
        var args = new UnhandledExceptionEventArgs(exception, isFatal);

        UnhandledException?.Invoke(this, args);
    }
}
