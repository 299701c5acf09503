/*
 * Base class for arms that run a subclass's DoWork repeatedly on a background loop, waiting the
 * polling interval between runs. Start stores the static configuration, builds the api client and
 * heartbeat tracker, and fetches TConfig. Unless ConfigurationError refuses it, Start then runs
 * OnStarted and launches the loop. Stop sends a stopped heartbeat, cancels and waits for the loop,
 * disposes, and cancels the token source. Reload is Stop followed by Start with the same static
 * configuration.
 */
using System.ComponentModel;
using Misadex.IntegrationHub.Models.ArmImplementation.Events;
using Serilog;

namespace Misadex.IntegrationHub.Models.ArmImplementation;

public abstract class PeriodicArmBase<TConfig> : IArm
    where TConfig : PeriodicArmBaseConfig
{
    protected OrkApiClient ApiClient { get; private set; } = null!;

    protected TConfig Config { get; private set; } = null!;

    protected ArmStaticConfiguration StaticConfig { get; private set; } = null!;

    protected ArmHeartbeatTracker HeartbeatTracker = null!;

    protected virtual async Task OnStarted() { await Task.CompletedTask; }

    protected virtual async Task OnStopping() { await Task.CompletedTask; }

    protected virtual async Task OnReloaded() { await Task.CompletedTask; }

    /// <summary>
    /// Returns a reason why the arm's configuration is refused (so the worker is not started),
    /// or <c>null</c> when the configuration is acceptable. Checked as the arm starts, after the
    /// configuration has been retrieved.
    /// </summary>
    protected virtual string? ConfigurationError() => null;

    /// <summary>
    /// One run of the arm's work. An exception thrown here is logged, and the loop carries on after
    /// the usual wait.
    /// </summary>
    protected abstract Task DoWork();

    public abstract ArmStaticConfiguration GetDebugConfiguration();

    /// <summary>
    /// The token source is renewed only after a Stop has cancelled it. TConfig is fetched again
    /// each time.
    /// </summary>
    public async Task Start(ArmStaticConfiguration config)
    {
        StaticConfig = config;

        if (_ctx.IsCancellationRequested)
        {
            _ctx = new CancellationTokenSource();
        }

        _worker = new BackgroundWorker();
        ApiClient = config.CreateApiClient(_ctx.Token);
        Config = await ApiClient.GetConfig<TConfig>();
        HeartbeatTracker = config.CreateHeartbeatTracker(_ctx.Token);

        _worker.WorkerSupportsCancellation = true;
        _worker.DoWork += (_, _) =>
        {
            // Wait wraps any exception that escapes the loop in an AggregateException, which is
            // what args.Error then carries.
            worker().Wait();
        };
        _worker.RunWorkerCompleted += (_, args) =>
        {
            if (args.Error != null && !args.Cancelled)
            {
                OnUnhandledException(args.Error, true);
            }
        };

        // A refused configuration leaves the worker unstarted; the reason is reported through the
        // heartbeat and a notification, and a later reload can pick up a corrected configuration.
        string? configError = ConfigurationError();
        // Checked before OnStarted, so a refused configuration also skips OnStarted and the
        // Started heartbeat.
        if (configError != null)
        {
            Log.Error("The configuration is refused, so the arm does no work until it is corrected and the arm reloaded: {Reason}", configError);
            ArmMonitorNotification.Send(
                "Arm " + config.ArmId + " does no work: its configuration is refused. " + configError);
            HeartbeatTracker.SetMessage("Configuration refused: " + configError);
            await HeartbeatTracker.SendHeartbeat();
            return;
        }

        try
        {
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

        // The stopped heartbeat is sent before cancellation, so it goes out even if the wait below
        // fails.
        HeartbeatTracker.SetStopped();
        await HeartbeatTracker.SendHeartbeat();
        _worker.CancelAsync();
        // This wait is not inside a try. Its TimeoutException, raised on the 32nd one-second wait,
        // propagates out of Stop to the caller, such as Reload.
        int count = 0;
        while (_worker.IsBusy)
        {
            await Task.Delay(1000, _ctx.Token);
            if (count++ > 30)
            {
                throw new TimeoutException("Could not stop workers within 30 seconds");
            }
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

        // Leaves the source cancelled, so the next Start creates a fresh one.
        if (!_ctx.IsCancellationRequested)
        {
            await _ctx.CancelAsync();
        }
    }

    /// <summary>
    /// OnReloaded runs after OnStarted, and a failure in it is only logged.
    /// </summary>
    public async Task Reload()
    {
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

    public virtual async Task<string> ReportStats() => await Task.FromResult(string.Empty);

    public event UnhandledExceptionEventHandler? UnhandledException;

    private void OnUnhandledException(Exception? exception, bool isFatal)
    {
        if (isFatal)
        {
            HeartbeatTracker.SetMessage("Fatal error: " + exception);
            HeartbeatTracker.SetStopped();
            HeartbeatTracker.SendHeartbeat().GetAwaiter().GetResult();
        }

        UnhandledExceptionEventArgs args = new (exception, isFatal);
        UnhandledException?.Invoke(this, args);
    }

    /// <summary>
    /// Reads CancellationPending from the current _worker field.
    /// </summary>
    private async Task worker()
    {
        while (!_worker.CancellationPending)
        {
            try
            {
                await DoWork();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred in '" + GetType().Name + "' worker");
            }
            int run = 0;
            // An interval of 20 gives up to 20 one-second sleeps, and a stop is seen within about
            // a second.
            while (run++ < Config.EffectivePollingIntervalSeconds)
            {
                Thread.Sleep(1000);
                if (_worker.CancellationPending)
                {
                    return;
                }
            }
        }
    }

    private CancellationTokenSource _ctx = new ();
    private BackgroundWorker _worker = new ();
}
