using System.Diagnostics;
using System.IO.Compression;
using System.Net.ServerSentEvents;
using Misadex.IntegrationHub.ArmService.SelfUpdate;
using Misadex.IntegrationHub.Models;
using Misadex.IntegrationHub.Models.ArmImplementation;
using Misadex.IntegrationHub.Models.ExternalArms;
using Monitor.Client;
using Monitor.Shared.Client;
using Serilog;

namespace Misadex.IntegrationHub.ArmService;

/// <summary>
/// Runs one arm: fetches its program from the ork and runs it as a process of its own, starts it again when it dies,
/// and tells it to reload, report its stats and exit on its standard input. Without a pool it also beats, reports to
/// its Monitor and carries out the ork's commands itself; in a pool the pool does that.
/// </summary>
public class TheArmService
{
	private readonly ArmConfiguration _config;
	private readonly bool _dumpEnv;
	private readonly string? _poolId;
	private readonly TextWriter? _console;
	private readonly HostSelfUpdate? _selfUpdate;
	private readonly ILogger _log;
	private readonly ILogger _armLog;
	private readonly string _packagesDir;
	private readonly object _lock = new();
	private readonly HashSet<string> _handled = [];
	private Process? _arm;
	private bool _running;
	private CancellationTokenSource _restart = new();
	private CancellationTokenSource _ctx = new();
	private ArmServiceHeartbeatTracker? _heartbeat;
	private Task? _commands;

	/// <param name="config">The arm's settings.</param>
	/// <param name="dumpEnv">Whether the arm program prints its environment as it starts.</param>
	/// <param name="poolId">The pool the arm runs in, if any.</param>
	/// <param name="console">Where the arm program's output is written as well, if anywhere.</param>
	/// <param name="selfUpdate">How the host takes a new version, when the ork asks.</param>
	public TheArmService(ArmConfiguration config, bool dumpEnv, string? poolId = null, TextWriter? console = null, HostSelfUpdate? selfUpdate = null)
	{
		_config = config;
		_dumpEnv = dumpEnv;
		_poolId = poolId;
		_console = console;
		_selfUpdate = selfUpdate;
		_log = Log.ForContext("SourceContext", "ArmService").ForContext("ArmId", config.ArmId);
		_armLog = Log.ForContext("SourceContext", "Arm-" + config.ArmId).ForContext("ArmId", config.ArmId);
		_packagesDir = Path.Combine(Path.GetTempPath(), "Misadex.IntegrationHub", "arms", poolId == null ? config.ArmId : poolId + "-" + config.ArmId);
	}

	/// <summary>Where the arm's notifications go.</summary>
	public IClientConnection MonitorConnection { get; set; } = NoMonitor.Client;

	/// <param name="assembliesOnly">Only the arm program, not the heartbeat, Monitor and commands of an arm without a pool.</param>
	public async Task Start(bool assembliesOnly = false)
	{
		if (_poolId == null && !assembliesOnly)
			await startReporting();

		var program = await fetchProgram();
		CancellationToken running;
		lock (_lock)
		{
			_running = true;
			if (_restart.IsCancellationRequested)
				_restart = new CancellationTokenSource();
			running = _restart.Token;
		}
		launch(program, running);

		if (_heartbeat != null)
		{
			_heartbeat.SetMessage("Arm started");
			await _heartbeat.SendHeartbeat();
		}
	}

	/// <summary>Tells the arm program to exit, and ends it when it has not within AssemblyExitTimeoutSeconds.</summary>
	public async Task Stop(bool assembliesOnly = false)
	{
		Process? arm;
		lock (_lock)
		{
			_running = false;
			arm = _arm;
			_restart.Cancel();
		}

		if (arm != null)
		{
			send(arm, "EXIT");
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(_config.AssemblyExitTimeoutSeconds));
			try
			{
				await arm.WaitForExitAsync(timeout.Token);
			}
			catch (OperationCanceledException)
			{
				_log.Warning("Arm {ArmId} did not exit within {Seconds} s; ending it", _config.ArmId, _config.AssemblyExitTimeoutSeconds);
				arm.Kill(true);
				await arm.WaitForExitAsync();
			}
		}

		if (_heartbeat != null && !assembliesOnly)
		{
			_heartbeat.SetMessage("Stopped");
			_heartbeat.SetStopped();
			await _heartbeat.SendHeartbeat();
			await _ctx.CancelAsync();
			await (_commands ?? Task.CompletedTask);
			_heartbeat = null;
		}
	}

	public Task Reload()
	{
		sendToArm("RELOAD");
		return Task.CompletedTask;
	}

	/// <summary>The arm program writes its stats to its output, which is logged.</summary>
	public Task ReportStats()
	{
		sendToArm("STATS");
		return Task.CompletedTask;
	}

	/// <summary>Removes the arm's programs from this machine.</summary>
	public Task Release()
	{
		if (Directory.Exists(_packagesDir))
			Directory.Delete(_packagesDir, true);
		return Task.CompletedTask;
	}

	// ------------------------------------------------------------------------- the arm program

	/// <summary>
	/// The arm's program of the version the ork names: its package is fetched once a version and unpacked; the program
	/// is the .dll with a .runtimeconfig.json beside it.
	/// </summary>
	private async Task<string> fetchProgram()
	{
		using var client = new OrkApiClient(_config.ArmId, _config.ApiKey, _config.OrchestratorApiBaseUrl, CancellationToken.None);
		var version = await client.GetVersion();
		var folder = Path.Combine(_packagesDir, version.ToString());
		if (!Directory.Exists(folder))
		{
			_log.Information("Fetching version {Version} of arm {ArmId}", version, _config.ArmId);
			using var response = await client.GetAsync($"/arm/package/{version}");
			response.EnsureSuccessStatusCode();
			var unpacking = folder + ".part";
			if (Directory.Exists(unpacking))
				Directory.Delete(unpacking, true);
			await using (var zip = await response.Content.ReadAsStreamAsync())
				ZipFile.ExtractToDirectory(zip, unpacking);
			Directory.Move(unpacking, folder);
		}
		return Directory.GetFiles(folder, "*.dll").FirstOrDefault(dll => File.Exists(Path.ChangeExtension(dll, ".runtimeconfig.json")))
		       ?? throw new InvalidOperationException($"Version {version} of arm {_config.ArmId} holds no program");
	}

	/// <summary>Runs the program, unless the arm was stopped in the meantime.</summary>
	private void launch(string program, CancellationToken running)
	{
		var info = new ProcessStartInfo("dotnet")
		{
			ArgumentList = { program, "--arm=" + _config.ArmId },
			WorkingDirectory = Path.GetDirectoryName(program)!,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
			Environment =
			{
				["ARMID"] = _config.ArmId,
				["APIKEY"] = _config.ApiKey,
				["ORCHESTRATOR_API_BASE_URL"] = _config.OrchestratorApiBaseUrl,
				["POLYARMID"] = _poolId
			}
		};
		if (_dumpEnv)
			info.ArgumentList.Add("--dumpenv");

		var process = new Process { StartInfo = info, EnableRaisingEvents = true };
		process.OutputDataReceived += (_, e) => onLine(e.Data);
		process.ErrorDataReceived += (_, e) =>
		{
			if (e.Data != null)
				_armLog.Warning("{Line:l}", e.Data);
		};
		process.Exited += (_, _) => onExited(process);
		lock (_lock)
		{
			if (running.IsCancellationRequested)
				return;
			process.Start();
			_arm = process;
		}
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();
		_log.Information("Arm {ArmId} runs {Program} as process {Id}", _config.ArmId, program, process.Id);
	}

	private void onLine(string? line)
	{
		if (line == null)
			return;
		_console?.WriteLine(line);
		if (ArmMonitorNotification.TryParse(line, out var notification))
			_ = MonitorConnection.NotifyAsync(notification.Message, notification.Category, notification.Priority);
		else
			_armLog.Information("{Line:l}", line);
	}

	/// <summary>An arm that dies while it is to run is started again after SecondsBeforeRestartingFailedArm.</summary>
	private void onExited(Process process)
	{
		CancellationToken restart;
		lock (_lock)
		{
			if (_arm != process)
				return;
			_arm = null;
			if (!_running)
			{
				_log.Information("Arm {ArmId} exited with code {Code}", _config.ArmId, process.ExitCode);
				return;
			}
			restart = _restart.Token;
		}

		var delay = TimeSpan.FromSeconds(_config.SecondsBeforeRestartingFailedArm);
		_log.Error("Arm {ArmId} died with code {Code}; starting it again in {Delay}", _config.ArmId, process.ExitCode, delay);
		_heartbeat?.SetMessage($"Arm died with code {process.ExitCode}; starting it again in {delay}");
		_ = Task.Run(async () =>
		{
			while (true)
			{
				try
				{
					await Task.Delay(delay, restart);
					launch(await fetchProgram(), restart);
					return;
				}
				catch (OperationCanceledException) when (restart.IsCancellationRequested)
				{
					return;
				}
				catch (Exception e)
				{
					_log.Error(e, "Could not start arm {ArmId} again; trying again in {Delay}", _config.ArmId, delay);
				}
			}
		});
	}

	private void sendToArm(string line)
	{
		Process? arm;
		lock (_lock)
			arm = _arm;
		if (arm == null)
			_log.Warning("Arm {ArmId} does not run; not telling it {Line}", _config.ArmId, line);
		else
			send(arm, line);
	}

	private void send(Process arm, string line)
	{
		try
		{
			arm.StandardInput.WriteLine(line);
			arm.StandardInput.Flush();
		}
		catch (Exception e) when (e is IOException or InvalidOperationException)
		{
			_log.Warning("Could not tell arm {ArmId} {Line}: {Reason}", _config.ArmId, line, e.Message);
		}
	}

	// ------------------------------------------------------------------------- an arm without a pool

	private async Task startReporting()
	{
		if (_ctx.IsCancellationRequested)
			_ctx = new CancellationTokenSource();
		_heartbeat = new ArmServiceHeartbeatTracker(HeartbeatType.ArmService, null, _config.ArmId, _config.ApiKey,
			_config.OrchestratorApiBaseUrl, _ctx.Token, _config.HeartbeatInterval, HostRecovery.EndForRestart, _selfUpdate);
		_heartbeat.SetMessage("Starting");
		await _heartbeat.SendHeartbeat();

		using (var client = HostSelfUpdate.CreateClient(_config.OrchestratorApiBaseUrl, _config.ArmId, _config.ApiKey))
			MonitorConnection = MonitorConnector.Create(await MonitorConnector.FetchSettings(client, "/arm/monitor", _log, _ctx.Token), _config.ArmId, _log);

		var ct = _ctx.Token;
		_commands = Task.Run(() => listenForCommands(ct));
	}

	/// <summary>
	/// Carries out the commands of the ork's stream, each once, and acknowledges each once it is carried out.
	/// </summary>
	private async Task listenForCommands(CancellationToken ct)
	{
		using var client = HostSelfUpdate.CreateClient(_config.OrchestratorApiBaseUrl, _config.ArmId, _config.ApiKey);
		client.Timeout = Timeout.InfiniteTimeSpan;
		var retryDelay = CommandStream.FirstRetryDelay;
		while (!ct.IsCancellationRequested)
		{
			try
			{
				await using var stream = await CommandStream.OpenAsync(client, "/arm/command", ct);
				retryDelay = CommandStream.FirstRetryDelay;
				await foreach (var item in SseParser.Create(stream, (_, bytes) => CommandStream.Parse(bytes)).EnumerateAsync(ct))
				{
					if (item.Data is not { } command || !_handled.Add(command.Id))
						continue;
					await handle(command);
					using var acknowledged = await client.PutAsync($"/arm/command/{command.Id}", null, ct);
				}
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				return;
			}
			catch (TimeoutException e)
			{
				_log.Information("The command stream was silent, listening again: {Reason}", e.Message);
			}
			catch (Exception e)
			{
				_log.Warning("The command stream was interrupted: {Reason}. Listening again in {Delay}", e.Message, retryDelay);
				try
				{
					await Task.Delay(retryDelay, ct);
				}
				catch (OperationCanceledException)
				{
					return;
				}
				retryDelay = CommandStream.NextRetryDelay(retryDelay);
			}
		}
	}

	private async Task handle(GetArmCommand command)
	{
		_log.Information("Got command {CommandId}: {Command}", command.Id, command.Command);
		_heartbeat!.SetMessage($"Got command {command.Id}: {command.Command}");
		_heartbeat.TrackCommand(command);
		await _heartbeat.SendHeartbeat();
		try
		{
			switch (command.Command)
			{
				case CommandType.Restart:
					await Stop(true);
					await Start(true);
					break;
				case CommandType.Reload:
					await Reload();
					break;
				case CommandType.ReportStats:
					await ReportStats();
					break;
				case CommandType.UpdateHost:
					if (_selfUpdate == null)
						_log.Warning("Ignoring UpdateHost: this arm service was not started by its launcher");
					else
						_selfUpdate.Begin(_heartbeat);
					break;
			}
		}
		catch (Exception e)
		{
			_log.Error(e, "Could not carry out command {CommandId}: {Command}", command.Id, command.Command);
		}
	}
}
