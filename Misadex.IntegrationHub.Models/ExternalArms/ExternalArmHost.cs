using Misadex.IntegrationHub.Models.ArmImplementation;

namespace Misadex.IntegrationHub.Models.ExternalArms
{
    /// <summary>
    /// Hosts a single <see cref="IArm"/> inside an executable whose main method already belongs
    /// to someone else, such as a Function App. The host starts and stops the arm, starts it
    /// again when it fails, and carries out the commands the Orchestrator sends it.
    /// </summary>
    public sealed class ExternalArmHost<TArm> : Microsoft.Extensions.Hosting.BackgroundService
        where TArm : class, IArm
    {
        private readonly TArm _arm;
        private readonly ArmStaticConfiguration _config;
        private readonly Serilog.ILogger _log;
        /// <summary>
        /// Read and written only on the work loop and in ExecuteAsync's finally, which runs after
        /// that loop has ended, so it needs no lock.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Every start, stop and command runs through this one reader, one item at a time, so a
        /// restart never overlaps a command or another restart.
        /// </summary>
        private readonly System.Threading.Channels.Channel<System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task>> _work =
            System.Threading.Channels.Channel.CreateUnbounded<System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task>>(
                new System.Threading.Channels.UnboundedChannelOptions { SingleReader = true });

        /// <summary>
        /// Creates a host for one arm.
        /// </summary>
        /// <param name="arm">The arm to host.</param>
        /// <param name="config">The arm's static configuration, normally loaded with
        /// <see cref="ArmStaticConfiguration.LoadFromEnvironmentVariables"/>.</param>
        /// <param name="restartDelay">How long to wait before starting the arm again after it has
        /// stopped with a terminating unhandled exception, or after it failed to start.
        /// Defaults to 30 seconds.</param>
        public ExternalArmHost(TArm arm, ArmStaticConfiguration config, System.TimeSpan? restartDelay = null)
        {
            _arm = arm;
            _config = config;
            RestartDelay = restartDelay ?? System.TimeSpan.FromSeconds(30);
            _log = Serilog.Log.ForContext("SourceContext", "ExternalArmHost-" + config.ArmId);
        }

        /// <summary>How long the host waits before starting the arm again.</summary>
        public System.TimeSpan RestartDelay { get; }

        /// <inheritdoc />
        protected override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
        {
            // Disposed when ExecuteAsync returns, so ArmId is attached to every log event written
            // while the host runs.
            using var armLogContext = Serilog.Context.LogContext.PushProperty("ArmId", _config.ArmId);

            // Subscribed before the first start, so a failure raised during that start is not
            // missed.
            _arm.UnhandledException += onUnhandledException;

            // Started before the arm runs, so commands are received even while starts keep
            // failing; their work is queued and waits behind the start loop.
            var commands = System.Threading.Tasks.Task.Run(() => listenForCommands(stoppingToken), stoppingToken);

            try
            {
                // Runs on this method and not through the channel, so queued commands only run
                // once the arm has started or the host is stopping.
                await startUntilRunning(stoppingToken);

                // Ends only by cancellation, because nothing completes the writer.
                await foreach (var work in _work.Reader.ReadAllAsync(stoppingToken))
                {
                    await work(stoppingToken);
                }
            }
            catch (System.OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Shutdown.
            }
            catch (System.Exception e)
            {
                _log.Error(e, "The host of external arm {ArmId} failed, and the arm no longer runs", _config.ArmId);
            }
            finally
            {
                // Unsubscribed before stopping, so a failure raised while stopping cannot queue a
                // restart that nothing will read.
                _arm.UnhandledException -= onUnhandledException;
                // Does nothing if the arm is not running, for example when the host stops during a
                // start delay.
                await stopArm();

                try
                {
                    // Awaited last, so the listener's HttpClient is disposed before the host
                    // reports that it has stopped.
                    await commands;
                }
                catch (System.OperationCanceledException)
                {
                }
            }
        }

        // ------------------------------------------------------------------------- lifecycle

        /// <summary>Starts the arm, and starts it again while it will not.</summary>
        private async System.Threading.Tasks.Task startUntilRunning(System.Threading.CancellationToken ct)
        {
            // Repeats until a start succeeds; only cancellation ends it early, through Task.Delay
            // throwing.
            while (!_running)
            {
                try
                {
                    await _arm.Start(_config);
                    _running = true;
                    _log.Information("External arm {ArmId} started", _config.ArmId);
                }
                catch (System.Exception e) when (!ct.IsCancellationRequested)
                {
                    // A failed start ends here and not in a stopped process, because the process
                    // it would stop is the one this host lives in.
                    _log.Error(e, "External arm {ArmId} could not start. Trying again in {Delay}", _config.ArmId, RestartDelay);
                    // Stops nothing here, since _running is still false after a failed start; the
                    // arm's own Stop is not called to clean up a half-done start.
                    await stopArm();
                    // Throws OperationCanceledException on shutdown, which ExecuteAsync catches as
                    // a normal stop.
                    await System.Threading.Tasks.Task.Delay(RestartDelay, ct);
                }
            }
        }

        /// <summary>
        /// Stops the arm, if it was started by this host. Does not mind that it did not, or that
        /// stopping fails.
        /// </summary>
        private async System.Threading.Tasks.Task stopArm()
        {
            // Makes a second stop harmless, since a terminating failure and a command can both ask
            // for one.
            if (!_running)
            {
                return;
            }
            // Cleared before Stop is awaited, so a stop that throws still counts as stopped and a
            // later start is not skipped.
            _running = false;

            try
            {
                await _arm.Stop();
                _log.Information("External arm {ArmId} stopped", _config.ArmId);
            }
            catch (System.Exception e)
            {
                _log.Error(e, "External arm {ArmId} did not stop cleanly", _config.ArmId);
            }
        }

        /// <summary>
        /// Raised on whatever thread the arm chooses, so it only logs and queues work, and never
        /// touches the arm directly.
        /// </summary>
        private void onUnhandledException(object sender, System.UnhandledExceptionEventArgs args)
        {
            _log.Error(args.ExceptionObject as System.Exception,
                "External arm {ArmId} failed{Ending}", _config.ArmId,
                args.IsTerminating ? " and stopped. Starting it again in " + RestartDelay : "");

            // A failure that does not terminate the arm is only logged.
            if (!args.IsTerminating)
            {
                return;
            }

            // Handled on the host's work loop, like the commands: the arm is stopped, and
            // started again after the delay.
            _work.Writer.TryWrite(async ct =>
            {
                // Stops first, because the arm may still count as running, and startUntilRunning
                // does nothing while it does.
                await stopArm();
                await System.Threading.Tasks.Task.Delay(RestartDelay, ct);
                await startUntilRunning(ct);
            });
        }

        /// <summary>Stops the arm and starts it again, on the host's work loop.</summary>
        private async System.Threading.Tasks.Task restart(System.Threading.CancellationToken ct)
        {
            await stopArm();
            await startUntilRunning(ct);
        }

        // ------------------------------------------------------------------------- commands

        /// <summary>
        /// Carries out what the Orchestrator asks of an arm. <see cref="CommandType.Restart"/> and
        /// <see cref="CommandType.Reload"/> stop the arm and start it again, and
        /// <see cref="CommandType.ReportStats"/> logs its stats. Other commands are ignored.
        /// </summary>
        private async System.Threading.Tasks.Task handle(GetArmCommand command, System.Threading.CancellationToken ct)
        {
            _log.Information("External arm {ArmId} got command {CommandId}: {Command}",
                _config.ArmId, command.Id, command.Command);

            switch (command.Command)
            {
                case CommandType.Restart:
                case CommandType.Reload:
                    await restart(ct);
                    break;

                case CommandType.ReportStats:
                    _log.Information("Stats from arm {ArmId}: {Stats}", _config.ArmId,
                        _running ? await _arm.ReportStats() : "not running");
                    break;
            }
        }

        // ------------------------------------------------------------------------- commands from the Orchestrator

        /// <summary>
        /// Listens for the commands the Orchestrator sends the external arm, over a stream of
        /// server-sent events this host connects out to, and listens again whenever the stream
        /// ends or is interrupted.
        /// </summary>
        private async System.Threading.Tasks.Task listenForCommands(System.Threading.CancellationToken ct)
        {
            // A transport supplied by the configuration belongs to its owner and is not disposed;
            // only a handler created here is.
            using var client = new System.Net.Http.HttpClient(_config.OrkTransport ?? new System.Net.Http.SocketsHttpHandler(),
                disposeHandler: _config.OrkTransport == null)
            {
                BaseAddress = new System.Uri(_config.OrchestratorApiBaseUrl),
                // No timeout, so that a quiet stream is not cut off by the client.
                Timeout = System.Threading.Timeout.InfiniteTimeSpan,
            };
            // The key carries the arm id and the API key joined by "||".
            client.DefaultRequestHeaders.Add("X-API-Key", _config.ArmId + "||" + _config.ApiKey);

            var retryDelay = CommandStream.FirstRetryDelay;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    using var stream = await CommandStream.OpenAsync(client, "/arm/command", ct);
                    // The delay goes back to its first value once a connection opens, so the
                    // back-off only grows over failures in a row.
                    retryDelay = CommandStream.FirstRetryDelay;

                    await foreach (var item in System.Net.ServerSentEvents.SseParser.Create<GetArmCommand>(stream,
                        (_, bytes) => CommandStream.Parse(bytes)).EnumerateAsync(ct))
                    {
                        // An event without a parseable command is skipped and not acknowledged.
                        if (item.Data is not { } command)
                        {
                            continue;
                        }

                        // Carried out on the host's work loop, one at a time, and waited for.
                        var done = new System.Threading.Tasks.TaskCompletionSource();

                        // Waited for so that commands are carried out and acknowledged in the
                        // order they arrived.
                        await _work.Writer.WriteAsync(async token =>
                        {
                            try
                            {
                                // Failures are logged and not rethrown, so one bad command does
                                // not end the work loop and the host.
                                await handle(command, token);
                            }
                            catch (System.Exception e) when (!token.IsCancellationRequested)
                            {
                                _log.Error(e, "External arm {ArmId} could not carry out command {CommandId}", _config.ArmId, command.Id);
                            }
                            finally
                            {
                                // Set in finally, so the listener never waits forever, even when
                                // the host is cancelled.
                                done.TrySetResult();
                            }
                        }, ct);

                        // Cancellation also ends this wait, so shutdown does not hang on a queued
                        // command that will never run.
                        await done.Task.WaitAsync(ct);

                        // Acknowledged only once the command has been carried out.
                        using var result = await client.PutAsync($"/arm/command/{command.Id}", null, ct);
                    }
                }
                catch (System.OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (System.TimeoutException e)
                {
                    // A silent stream is reconnected at once, with no delay and no change to the
                    // back-off.
                    _log.Information("The command stream of external arm {ArmId} was silent, listening again: {Reason}", _config.ArmId, e.Message);
                }
                catch (System.Exception e)
                {
                    _log.Warning("The command stream of external arm {ArmId} was interrupted: {Reason}. Listening again in {Delay}", _config.ArmId, e.Message, retryDelay);
                    await System.Threading.Tasks.Task.Delay(retryDelay, ct);
                    retryDelay = CommandStream.NextRetryDelay(retryDelay);
                }
            }
        }
    }
}
