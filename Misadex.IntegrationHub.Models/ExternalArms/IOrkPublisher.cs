using Misadex.IntegrationHub.Models.ArmImplementation;

namespace Misadex.IntegrationHub.Models.ExternalArms
{
    /// <summary>
    /// Publishes on behalf of an arm that runs in another process, by handing the message to the
    /// Orchestrator and letting the Orchestrator publish it.
    /// </summary>
    public interface IOrkPublisher
    {
        /// <summary>
        /// Publishes a message with no routing key, on a topic or a queue.
        /// </summary>
        System.Threading.Tasks.Task SendAsync(
            System.Guid messageId,
            string topic,
            TopicType topicType,
            object payload,
            string? payloadType = null,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Publishes a message with a routing key. The default implementation sends none, and
        /// refuses a routing key that is given.
        /// </summary>
        public System.Threading.Tasks.Task SendAsync(
            System.Guid messageId,
            string topic,
            TopicType topicType,
            object payload,
            string? payloadType,
            string? routingKey,
            System.Threading.CancellationToken ct = default)
        {
            // The default implementation only applies to implementations that do not provide this
            // overload themselves.
            if (routingKey != null)
            {
                // The overload without one sends none, so a given routing key is refused rather
                // than silently dropped.
                throw new System.NotSupportedException(GetType().Name + " does not send routing keys.");
            }
            // Passes on the caller's payload type and token unchanged.
            return SendAsync(messageId, topic, topicType, payload, payloadType, ct);
        }
    }

    /// <summary>
    /// An arm that publishes through the Orchestrator for the application it is hosted in.
    /// Its own configuration is fetched from the Orchestrator when it is started.
    /// </summary>
    public class PublisherArm<TConfig> : IArm, IOrkPublisher
        where TConfig : class
    {
        /// <summary>
        /// The retry policy sends use.
        /// </summary>
        public static readonly OrkApiClientRetryPolicy SendRetryPolicy = new OrkApiClientRetryPolicy(2, 2, 2);

        /// <summary>
        /// Set on the first start and kept after Stop, so Reload and sends can still read it.
        /// </summary>
        private ArmStaticConfiguration? _static;
        private System.Net.Http.HttpMessageHandler? _ownTransport;
        private ArmHeartbeatTracker? _heartbeat;
        /// <summary>
        /// Volatile, because it is read by senders on other threads while Start replaces it.
        /// </summary>
        private volatile TConfig? _config;
        /// <summary>
        /// A cancelled source cannot be reset, so Start makes a new one after a stop.
        /// </summary>
        private System.Threading.CancellationTokenSource _ctx = new System.Threading.CancellationTokenSource();

        /// <summary>The configuration fetched from the Ork, once the arm is started.</summary>
        public TConfig Config => _config ?? throw new System.InvalidOperationException(
            $"The arm's configuration is fetched from the Ork when it starts, and it has not started yet.");

        /// <summary>Whether the arm has been started and has a configuration.</summary>
        public bool IsStarted => _config != null;

        /// <inheritdoc />
        public async System.Threading.Tasks.Task Start(ArmStaticConfiguration config)
        {
            _static = config;
            // Replaced only after a stop, so a second Start without a Stop in between shares the
            // same token.
            if (_ctx.IsCancellationRequested)
            {
                _ctx = new System.Threading.CancellationTokenSource();
            }

            // The arm's own configuration comes from the Orchestrator.
            using (var client = config.CreateApiClient(_ctx.Token))
            {
                // If this throws, the exception goes to the caller and no heartbeat tracker is
                // created.
                _config = await client.GetConfig<TConfig>();
            }

            // Tied to _ctx, so Stop cancels it after the final heartbeat.
            _heartbeat = config.CreateHeartbeatTracker(_ctx.Token);
            _heartbeat.SetMessage("Started");
            await _heartbeat.SendHeartbeat();
        }

        /// <inheritdoc />
        public async System.Threading.Tasks.Task Stop()
        {
            // Skipped when Start failed before the tracker was created. After a reload, the
            // tracker from the previous start is still in place.
            if (_heartbeat != null)
            {
                _heartbeat.SetMessage("Stopped");
                // A last heartbeat, telling the Orchestrator the arm has stopped.
                _heartbeat.SetStopped();
                // Sent before the token is cancelled; in the other order this last heartbeat could
                // fail.
                await _heartbeat.SendHeartbeat();
            }

            if (!_ctx.IsCancellationRequested)
            {
                // Cancelled only once, so a repeated Stop does not throw.
                await _ctx.CancelAsync();
            }
        }

        /// <inheritdoc />
        public async System.Threading.Tasks.Task Reload()
        {
            await Stop();
            // Uses the configuration from the last start; a reload fetches the arm's configuration
            // from the Orchestrator again.
            await Start(_static ?? throw new System.InvalidOperationException("The arm cannot reload before it has started."));
        }

        /// <inheritdoc />
        public System.Threading.Tasks.Task SendAsync(
            System.Guid messageId,
            string topic,
            TopicType topicType,
            object payload,
            string? payloadType = null,
            System.Threading.CancellationToken ct = default)
        {
            return SendAsync(messageId, topic, topicType, payload, payloadType, null, ct);
        }

        /// <inheritdoc />
        public async System.Threading.Tasks.Task SendAsync(
            System.Guid messageId,
            string topic,
            TopicType topicType,
            object payload,
            string? payloadType,
            string? routingKey,
            System.Threading.CancellationToken ct = default)
        {
            // Still succeeds after Stop, because _static is kept and sends do not check _ctx.
            var config = _static ?? throw new System.InvalidOperationException($"The arm has not been started by its host yet.");
            System.ArgumentException.ThrowIfNullOrWhiteSpace(topic);
            System.ArgumentNullException.ThrowIfNull(payload);

            // The handler is kept across sends, and only the OrkApiClient wrapping it is disposed
            // after each send.
            var transport = this.transport(config);

            // The caller's token is used, not _ctx, so Stop does not cancel a send that is already
            // under way.
            using var client = new OrkApiClient(config.ArmId, config.ApiKey, config.OrchestratorApiBaseUrl, SendRetryPolicy, transport, ct)
            {
                Timeout = System.TimeSpan.FromSeconds(15),
            };

            // Serialized by its runtime type, so the properties of a derived payload passed as
            // object are included. A payload that does not serialize to a JSON object makes
            // AsObject throw.
            var payloadObject = System.Text.Json.JsonSerializer.SerializeToNode(payload, payload.GetType())!.AsObject();

            await client.SendMessage(messageId, topic, topicType, payloadObject, payloadType, routingKey);
            // Counted only after the Orchestrator has accepted the message.
            _heartbeat?.TrackMessageSent();
            Serilog.Log.Debug("Sent message {MessageId} on {Topic} to the Ork", messageId, topic);
        }

        /// <summary>
        /// The handler the Ork is reached through. Given by a host, if given at all, and
        /// otherwise created once and kept, because <see cref="OrkApiClient"/> is disposed after
        /// every send, and a fresh handler on every send does not pool.
        /// </summary>
        private System.Net.Http.HttpMessageHandler transport(ArmStaticConfiguration config)
        {
            // LazyInitializer may run the factory on more than one thread, but only one handler is
            // stored and used.
            return config.OrkTransport ?? System.Threading.LazyInitializer.EnsureInitialized(ref _ownTransport, () => new System.Net.Http.SocketsHttpHandler
            {
                PooledConnectionLifetime = System.TimeSpan.FromMinutes(5),
            })!;
        }

        /// <summary>Reports what the arm has done. There is nothing of that kind to report here.</summary>
        public virtual System.Threading.Tasks.Task<string> ReportStats()
        {
            // An empty result makes the console entry point print that no stats were reported.
            return System.Threading.Tasks.Task.FromResult(string.Empty);
        }

        /// <inheritdoc />
        public event System.UnhandledExceptionEventHandler? UnhandledException
        {
            // Subscribers are ignored, so this arm never reports a failure and a host never
            // restarts it for one.
            add { }
            remove { }
        }

        /// <inheritdoc />
        public ArmStaticConfiguration GetDebugConfiguration()
        {
            throw new System.NotSupportedException("An external arm is configured by the application it runs in.");
        }
    }
}
