using System.Reflection;
using Misadex.IntegrationHub.ArmService.SelfUpdate;
using Misadex.IntegrationHub.Models;
using Misadex.IntegrationHub.Models.ArmImplementation;
using Misadex.IntegrationHub.Models.ArmImplementation.Events;
using Serilog;

namespace Misadex.IntegrationHub.ArmService;

/// <summary>
/// The heartbeat of an arm service or a pool: the arm's, and the version that runs, the commands it got and the last
/// self-update's outcome.
/// </summary>
public class ArmServiceHeartbeat : HeartbeatEvent
{
	public string? AssemblyVersion { get; set; }
	public List<GetArmCommand> Commands { get; set; } = [];
	public HostUpdateOutcome? HostUpdate { get; set; }
}

/// <summary>
/// Heartbeats of an arm service or a pool, to /arm/heartbeat or /polyarm/heartbeat by its type.
/// </summary>
public class ArmServiceHeartbeatTracker : ArmHeartbeatTracker
{
	private static readonly string? assemblyVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
	private readonly List<GetArmCommand> _commands = [];
	private readonly Action<Exception>? _endForRestart;
	private readonly HostSelfUpdate? _selfUpdate;

	/// <param name="endForRestart">Called when the interval heartbeats cannot go on.</param>
	/// <param name="selfUpdate">Whose outcome the heartbeat carries, and which is told when the ork took one.</param>
	public ArmServiceHeartbeatTracker(HeartbeatType type, string? parentId, string id, string apiKey, string orchestratorApiBaseUrl,
		CancellationToken ct, TimeSpan? interval, Action<Exception>? endForRestart = null, HostSelfUpdate? selfUpdate = null)
		: base(type, parentId, id, apiKey, orchestratorApiBaseUrl, null, ct, interval)
	{
		_endForRestart = endForRestart;
		_selfUpdate = selfUpdate;
	}

	public void TrackCommand(GetArmCommand command)
	{
		lock (_commands)
			_commands.Add(command);
	}

	public override void Reset()
	{
		base.Reset();
		lock (_commands)
			_commands.Clear();
	}

	protected override HeartbeatEvent CreateHeartbeat()
	{
		lock (_commands)
			return Fill(new ArmServiceHeartbeat { AssemblyVersion = assemblyVersion, Commands = [.. _commands], HostUpdate = _selfUpdate?.LastOutcome });
	}

	protected override void OnHeartbeatSent() => _selfUpdate?.ReportHealthy();

	protected override void OnHeartbeatLoopFailed(Exception e)
	{
		base.OnHeartbeatLoopFailed(e);
		_endForRestart?.Invoke(e);
	}
}

public static class HostRecovery
{
	/// <summary>
	/// Ends the process with a non-zero exit code, the log flushed, so that its launcher starts it again.
	/// </summary>
	public static void EndForRestart(Exception reason)
	{
		Log.Fatal(reason, "The host cannot go on and ends, to be started again by its launcher");
		Log.CloseAndFlush();
		Environment.Exit(1);
	}
}
