using System.Net.Http.Json;
using Misadex.IntegrationHub.Models.ArmImplementation.Events;
using Serilog;

namespace Misadex.IntegrationHub.Models.ArmImplementation;

/// <summary>
/// Keeps what an arm has done and tells the ork in heartbeats: when asked, and every interval until the token is
/// cancelled (none when the interval is null).
/// </summary>
public class ArmHeartbeatTracker
{
	private readonly HttpClient _client;
	private readonly string _path;
	private readonly CancellationToken _ct;
	private string? _message;
	private bool _stopped;
	private long _processed;
	private long _poison;
	private long _sent;

	public ArmHeartbeatTracker(string? parentId, string armId, string apiKey, string orchestratorApiBaseUrl, CancellationToken ct, TimeSpan? interval)
		: this(HeartbeatType.Arm, parentId, armId, apiKey, orchestratorApiBaseUrl, null, ct, interval)
	{
	}

	/// <summary>
	/// The transport is not disposed with the tracker, as it belongs to its owner.
	/// </summary>
	public ArmHeartbeatTracker(string? parentId, string armId, string apiKey, string orchestratorApiBaseUrl, HttpMessageHandler transport, CancellationToken ct, TimeSpan? interval)
		: this(HeartbeatType.Arm, parentId, armId, apiKey, orchestratorApiBaseUrl, transport, ct, interval)
	{
	}

	protected ArmHeartbeatTracker(HeartbeatType type, string? parentId, string id, string apiKey, string orchestratorApiBaseUrl,
		HttpMessageHandler? transport, CancellationToken ct, TimeSpan? interval)
	{
		Type = type;
		ParentId = parentId;
		Id = id;
		_ct = ct;
		// A pool beats on its own route; an arm and an arm service on the arm's.
		_path = type == HeartbeatType.PolyArmService ? "/polyarm/heartbeat" : "/arm/heartbeat";
		_client = new HttpClient(transport ?? new SocketsHttpHandler(), disposeHandler: transport == null)
		{
			BaseAddress = new(orchestratorApiBaseUrl),
			Timeout = TimeSpan.FromSeconds(15)
		};
		_client.DefaultRequestHeaders.Add("X-API-Key", id + "||" + apiKey);
		if (interval is { } every && every > TimeSpan.Zero)
		{
			_ = Task.Run(() => beatEvery(every));
		}
	}

	public HeartbeatType Type { get; }
	public string? ParentId { get; }
	public string Id { get; }

	public void SetMessage(string message) => _message = message;

	public void SetStopped() => _stopped = true;

	public void TrackMessageProcessed() => Interlocked.Increment(ref _processed);

	public void TrackPoisonMessage() => Interlocked.Increment(ref _poison);

	public void TrackMessageSent() => Interlocked.Increment(ref _sent);

	/// <summary>
	/// Clears the message, the stopped flag and the counts, as for a new start.
	/// </summary>
	public virtual void Reset()
	{
		_message = null;
		_stopped = false;
		Interlocked.Exchange(ref _processed, 0);
		Interlocked.Exchange(ref _poison, 0);
		Interlocked.Exchange(ref _sent, 0);
	}

	/// <summary>
	/// Sends a heartbeat now. A heartbeat that does not arrive is logged, never thrown, so that it cannot stop the work
	/// it reports on.
	/// </summary>
	public async Task SendHeartbeat()
	{
		try
		{
			// Sent as object, so that a derived heartbeat is serialised with all its members.
			using var response = await _client.PostAsJsonAsync<object>(_path, CreateHeartbeat(), _ct);
			if (!response.IsSuccessStatusCode)
			{
				Log.Warning("The ork refused the heartbeat of {Id}: {Status}", Id, (int)response.StatusCode);
				return;
			}
			OnHeartbeatSent();
		}
		catch (Exception e)
		{
			Log.Warning("Could not send the heartbeat of {Id}: {Reason}", Id, e.Message);
		}
	}

	/// <summary>
	/// The heartbeat as it stands now.
	/// </summary>
	protected virtual HeartbeatEvent CreateHeartbeat() => Fill(new HeartbeatEvent());

	protected T Fill<T>(T heartbeat) where T : HeartbeatEvent
	{
		heartbeat.Type = Type;
		heartbeat.ParentId = ParentId;
		heartbeat.Id = Id;
		heartbeat.Message = _message;
		heartbeat.Stopped = _stopped;
		heartbeat.Timestamp = DateTime.UtcNow;
		heartbeat.MessagesProcessed = Interlocked.Read(ref _processed);
		heartbeat.PoisonMessages = Interlocked.Read(ref _poison);
		heartbeat.MessagesSent = Interlocked.Read(ref _sent);
		return heartbeat;
	}

	/// <summary>
	/// Called after the ork took a heartbeat.
	/// </summary>
	protected virtual void OnHeartbeatSent()
	{
	}

	/// <summary>
	/// Called when the interval heartbeats cannot go on.
	/// </summary>
	protected virtual void OnHeartbeatLoopFailed(Exception e) => Log.Error(e, "The heartbeats of {Id} stopped", Id);

	private async Task beatEvery(TimeSpan interval)
	{
		try
		{
			while (true)
			{
				await Task.Delay(interval, _ct);
				await SendHeartbeat();
			}
		}
		catch (OperationCanceledException) when (_ct.IsCancellationRequested)
		{
			// The owner stopped.
		}
		catch (Exception e)
		{
			OnHeartbeatLoopFailed(e);
		}
	}
}
