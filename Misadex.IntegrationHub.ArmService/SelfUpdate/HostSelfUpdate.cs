using Misadex.IntegrationHub.Models;
using Serilog;

namespace Misadex.IntegrationHub.ArmService.SelfUpdate;

/// <summary>
/// How far taking a version got. Reported to the ork in the heartbeat.
/// </summary>
public sealed class HostUpdateOutcome
{
	public HostUpdateState State { get; set; }
	public string FromVersion { get; set; } = string.Empty;
	public string? ToVersion { get; set; }
	public string Message { get; set; } = string.Empty;
	public DateTime At { get; set; }
}

/// <summary>
/// The host version the ork has released. Answer of GET {/arm|/polyarm}/host.
/// </summary>
public sealed class GetHostReleaseResponse
{
	public string Version { get; set; } = string.Empty;
	public long SizeBytes { get; set; }
	public string Sha256 { get; set; } = string.Empty;
}

/// <summary>
/// Carries out the ork's UpdateHost in a host: takes the released version, one update at a time, reports the outcome,
/// and has the host switch to the new version.
/// </summary>
public sealed class HostSelfUpdate
{
	private readonly HostFolders? _folders;
	private readonly HostUpdater? _updater;
	private readonly HostShell _shell;
	private readonly Version _running;
	private readonly ILogger _log;
	private HostUpdateOutcome? _outcome;
	private int _busy;
	private bool _healthy;

	/// <param name="folders">Null, as is the updater, when the host was not started by its launcher.</param>
	public HostSelfUpdate(HostFolders? folders, HostUpdater? updater, HostShell shell, Version running, ILogger log)
	{
		_folders = folders;
		_updater = updater;
		_shell = shell;
		_running = running;
		_log = log;
	}

	/// <summary>A client for the ork's host routes, with the key of the arm or the pool.</summary>
	public static HttpClient CreateClient(string orchestratorApiBaseUrl, string id, string apiKey)
	{
		var client = new HttpClient { BaseAddress = new Uri(orchestratorApiBaseUrl) };
		client.DefaultRequestHeaders.Add("X-API-Key", id + "||" + apiKey);
		return client;
	}

	/// <summary>The newer of this host's last outcome and the one its launcher recorded for the last switch.</summary>
	public HostUpdateOutcome? LastOutcome
	{
		get
		{
			var recorded = _folders?.ReadOutcome();
			return recorded != null && (_outcome == null || recorded.At > _outcome.At) ? recorded : _outcome;
		}
	}

	/// <summary>
	/// Takes the released version in the background; on <see cref="HostUpdateState.Switching"/> the host ends for its
	/// launcher to start the new version. An update asked for while one is under way is ignored.
	/// </summary>
	public void Begin(ArmServiceHeartbeatTracker tracker)
	{
		if (_updater == null)
		{
			_ = report(tracker, new HostUpdateOutcome
			{
				State = HostUpdateState.Refused,
				FromVersion = _running.ToString(),
				Message = $"This host was not started by its launcher, so it has no state folder to take a version into; {_running} runs on",
				At = DateTime.UtcNow
			});
			return;
		}
		if (Interlocked.Exchange(ref _busy, 1) == 1)
		{
			_log.Information("A host update is under way already; ignoring this one");
			return;
		}

		_ = Task.Run(async () =>
		{
			try
			{
				var outcome = await _updater.PrepareAsync(CancellationToken.None);
				await report(tracker, outcome);
				if (outcome.State == HostUpdateState.Switching)
					_shell.RequestSwitch();
			}
			finally
			{
				Interlocked.Exchange(ref _busy, 0);
			}
		});
	}

	private async Task report(ArmServiceHeartbeatTracker tracker, HostUpdateOutcome outcome)
	{
		_outcome = outcome;
		_log.Information("Host update {State}: {Message}", outcome.State, outcome.Message);
		tracker.SetMessage($"Host update {outcome.State}: {outcome.Message}");
		await tracker.SendHeartbeat();
	}

	/// <summary>Tells the launcher, once, that this version runs and reaches the ork.</summary>
	public void ReportHealthy()
	{
		if (_folders == null || _healthy)
			return;
		_healthy = true;
		HostFolders.WriteVersion(_folders.HealthyFile, _running);
	}
}
