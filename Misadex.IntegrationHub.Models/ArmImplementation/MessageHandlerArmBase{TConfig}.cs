/*
 * Base class for arms that pull messages from the OrkApiClient and pass them to a subclass. Start
 * stores the static configuration, builds the api client and heartbeat tracker from it, and
 * fetches TConfig. It then runs a background loop. The loop takes every pending message, checks
 * its payload type, calls HandleMessage and reports each outcome with UpdateMessage, then sleeps
 * for the polling interval. Stop sends a stopped heartbeat, cancels and waits for the loop,
 * disposes the worker and client, and cancels the token source. Reload is Stop followed by Start.
 * A failure that escapes the loop raises UnhandledException as fatal.
 */
using System.ComponentModel;
using System.Text.Json;
using Misadex.IntegrationHub.Models.ArmImplementation.Events;
using Serilog;

namespace Misadex.IntegrationHub.Models.ArmImplementation;

public abstract class MessageHandlerArmBase<TConfig> : IArm
    where TConfig : MessageHandlerBaseConfig
{
    protected OrkApiClient ApiClient { get; private set; } = null!;
    protected TConfig Config { get; private set; } = null!;
    protected ArmStaticConfiguration StaticConfig { get; private set; } = null!;

    protected ArmHeartbeatTracker HeartbeatTracker { get; private set; } = null!;

    protected abstract string EntityName { get; }

    protected abstract IReadOnlyCollection<string> PayloadTypes { get; }

    protected abstract TimeSpan? DefaultRetryInterval { get; }

    protected virtual async Task OnStarted() { await Task.CompletedTask; }

    protected virtual async Task OnStopping() { await Task.CompletedTask; }

    protected virtual async Task OnReloaded() { await Task.CompletedTask; }

    /// <summary>
    /// Called only for messages whose payload type is in PayloadTypes. Entries added to log are
    /// sent with the returned status, and an exception thrown here marks the message Poison.
    /// </summary>
    protected abstract Task<RecipientArmStatus> HandleMessage(ArmMessage message, List<LogMessage> log);

    public abstract ArmStaticConfiguration GetDebugConfiguration();

    /// <summary>
    /// The token source is reused unless an earlier Stop cancelled it. TConfig is fetched again on
    /// every Start, so Reload picks up changed settings.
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
        _worker.DoWork += (sender, args) =>
        {
            // BackgroundWorker runs a synchronous handler, so the async loop is blocked on here;
            // an exception surfaces as args.Error in RunWorkerCompleted, unless a stop was asked
            // for, which marks it cancelled. The loop is handed its own worker, since a later
            // Start replaces _worker.
            var self = (BackgroundWorker)sender!;
            try
            {
                this.worker(self).GetAwaiter().GetResult();
            }
            catch (Exception) when (self.CancellationPending)
            {
                args.Cancel = true;
            }
        };
        // An error is reported only when it is not tied to a requested stop. It is reported as
        // fatal, which sends a stopped heartbeat and raises UnhandledException.
        _worker.RunWorkerCompleted += (_, args) =>
        {
            if (args.Error != null && !args.Cancelled)
            {
                OnUnhandledException(args.Error, true);
            }
        };
        
        // A failing OnStarted is only logged, and the message loop still starts.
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

        try
        {
            // The stopped heartbeat goes out before the loop is cancelled, so it is sent even if
            // the wait below times out.
            HeartbeatTracker.SetStopped();
            await HeartbeatTracker.SendHeartbeat();
            _worker.CancelAsync();
            int count = 0;
            // Waits in one-second steps and checks count after each wait. The TimeoutException
            // therefore comes on the 32nd wait, about 32 seconds in, and is caught and logged so
            // that disposal still runs.
            while (_worker.IsBusy)
            {
                await Task.Delay(1000, _ctx.Token);
                if (count++ > 30)
                {
                    throw new TimeoutException("Could not stop worker within 30 seconds");
                }
            }
        }
        catch (Exception e)
        {
            Log.Error(e, "Error cancelling worker");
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
            Log.Error(e, "Error disposing worker");    
        }

        // Leaves the source cancelled, so the next Start sees IsCancellationRequested and creates
        // a new one.
        if (!_ctx.IsCancellationRequested)
        {
            await _ctx.CancelAsync();    
        }
    }
    
    /// <summary>
    /// Start reuses the stored static configuration but fetches TConfig again. OnReloaded runs
    /// after OnStarted, and a failure in it is only logged.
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
    
    /// <summary>
    /// For a fatal error, the heartbeat carrying the exception text is sent synchronously before
    /// subscribers are notified.
    /// </summary>
    private void OnUnhandledException(Exception? exception, bool isFatal)
    {
        if (isFatal)
        {
            HeartbeatTracker.SetMessage("Fatal error: " + exception);
            HeartbeatTracker.SetStopped();
            HeartbeatTracker.SendHeartbeat().GetAwaiter().GetResult();
        }

        UnhandledExceptionEventArgs args = new UnhandledExceptionEventArgs(exception, isFatal);
        UnhandledException?.Invoke(this, args);
    }
    
    /// <summary>
    /// Takes messages until GetNextMessage returns null, then sleeps. CancellationPending is
    /// checked only before each round of fetching and during the sleep.
    /// </summary>
    private async Task worker(BackgroundWorker self)
    {
        while (!self.CancellationPending)
        {
            // Every message below overwrites this value before its update. The status sent is
            // therefore the one from processMessage, or Poison.
            RecipientArmStatus status = RecipientArmStatus.Processing;
            GetNextMessageResponse? msg = await ApiClient.GetNextMessage();
            while (msg != null)
            {
                Log.Information("Processing message with id '" + msg.MessageId + "'");
                List<LogMessage> log = [];
                try
                {
                    status = await processMessage(msg, log);
                }
                catch (Exception e)
                {
                    status = RecipientArmStatus.Poison;
                    log.Add(new LogMessage { Severity = ActivitySeverity.Fatal, Message = "Unhandled error while processing: " + e });
                    Log.Error(e, "Unhandled error while processing");
                }
                finally
                {
                    // Runs in finally, so every fetched message gets a status. With a 5-minute
                    // DefaultRetryInterval at 10:00 UTC, 10:05 is sent, and null is sent when no
                    // interval is set. An exception thrown here ends the loop.
                    await ApiClient.UpdateMessage(msg.MessageId, status, log, DefaultRetryInterval != null ? DateTime.UtcNow.Add(DefaultRetryInterval.Value) : null);    
                    // Only Success and Poison change heartbeat counters; Retry and OnHold are not
                    // counted.
                    if (status == RecipientArmStatus.Success)
                    {
                        HeartbeatTracker.TrackMessageProcessed();
                    }

                    if (status == RecipientArmStatus.Poison)
                    {
                        HeartbeatTracker.TrackPoisonMessage();
                    }
                }
                
                msg = await ApiClient.GetNextMessage();
            }

            sleep(self);
        }
    }

    private async Task<RecipientArmStatus> processMessage(GetNextMessageResponse msg, List<LogMessage> log)
    {
        // A null payload type, or one not in PayloadTypes, is marked Poison without calling
        // HandleMessage.
        if (msg.PayloadType != null && PayloadTypes.Contains(msg.PayloadType))
        {
            return await HandleMessage(new ArmMessage(msg.MessageId, msg.Topic, msg.TopicType, msg.PayloadType, msg.Payload, msg.Lookups) { RoutingKey = msg.RoutingKey }, log);
        }

        // With PayloadTypes Order and Invoice and payload type Note, the text reads: Unexpected
        // payload type: 'Note'. Expected: 'Order', 'Invoice'.
        string error = $"Unexpected payload type: '{msg.PayloadType}'. Expected: {string.Join(", ", PayloadTypes.Select(t => $"'{t}'"))}";
        
        log.Add(new LogMessage { Severity = ActivitySeverity.Error, Message = error });
        Log.Error(error);
        return RecipientArmStatus.Poison;
    }

    /// <summary>
    /// Sleeps in one-second steps so a stop is noticed within about a second. An interval of 20
    /// gives at most 20 sleeps.
    /// </summary>
    private void sleep(BackgroundWorker self)
    {
        int count = Config.EffectivePollingIntervalSeconds;
        int run = 0;
        while (run++ < count)
        {
            Thread.Sleep(1000);
            if (self.CancellationPending)
            {
                return;
            }
        }
    }

    protected Task SendMessageToOrk<T>(T payload, string payloadType, TopicType topicType)
    {
        return SendMessageToOrk(payload, payloadType, topicType, null);
    }

    /// <summary>
    /// A null payload or a blank MessageToOrkTopic logs an error and sends nothing, without
    /// throwing. The payload is serialized by its runtime type and must produce a JSON object,
    /// because AsObject throws otherwise. Each send gets a new Guid.
    /// </summary>
    protected async Task SendMessageToOrk<T>(T payload, string payloadType, TopicType topicType, string? routingKey)
    {
        if (payload == null || string.IsNullOrWhiteSpace(Config.MessageToOrkTopic))
        {
            Log.Error($"Not sending message to ORK about {EntityName} [{payload} / {topicType}] as no topic is configured or payload was null");
            return;
        }
        
        Log.Information($"Sending {EntityName} {payload} to ORK");

        await ApiClient.SendMessage(Guid.NewGuid(), Config.MessageToOrkTopic, topicType, JsonSerializer.SerializeToNode(payload, payload.GetType())!.AsObject(), payloadType, routingKey);
        HeartbeatTracker.TrackMessageSent();
    }

    private CancellationTokenSource _ctx = new ();
    private BackgroundWorker _worker = new ();
}
