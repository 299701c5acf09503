using Misadex.IntegrationHub.Models;
using Serilog;

namespace Misadex.IntegrationHub.ArmService.SelfUpdate;

public sealed class LauncherOptions
{
	public required string ProductName { get; init; }

	/// <summary>The installed executable; its folder holds the settings every version runs with.</summary>
	public required string InstalledExe { get; init; }

	public required HostFolders Folders { get; init; }

	/// <summary>Arguments handed on to the host, after the launcher's own.</summary>
	public string[] PassOn { get; init; } = [];

	/// <summary>How long to wait before starting a host that failed again.</summary>
	public TimeSpan RestartDelay { get; init; } = TimeSpan.FromSeconds(30);

	/// <summary>How long a host has to end after STOP before it is ended.</summary>
	public TimeSpan StopTimeout { get; init; } = TimeSpan.FromSeconds(90);

	/// <summary>How long a new version has to report itself healthy.</summary>
	public TimeSpan HealthyTimeout { get; init; } = LauncherContract.HealthyTimeout;
}

/// <summary>
/// What the service runs: it keeps its host running, passes RELOAD and STOP on, and switches the host to the version
/// the host took, going back to the previous one when the new one does not report itself healthy in time.
/// </summary>
public sealed class HostLauncher
{
	private readonly LauncherOptions _options;
	private readonly IHostProcessStarter _starter;
	private readonly ILogger _log;
	private readonly CancellationTokenSource _stopping = new();
	private IHostProcess? _child;
	private Task? _run;

	public HostLauncher(LauncherOptions options, IHostProcessStarter starter, ILogger log)
	{
		_options = options;
		_starter = starter;
		_log = log;
	}

	/// <summary>Starts the host and returns; the host is watched in the background.</summary>
	public void Start() => _run = Task.Run(runAsync);

	public void Reload() => _child?.TrySend(LauncherContract.ReloadLine);

	/// <summary>Tells the host to stop, and ends it when it has not within the stop timeout.</summary>
	public void Stop()
	{
		_stopping.Cancel();
		var child = _child;
		if (child != null)
		{
			if (!child.TrySend(LauncherContract.StopLine) || !child.Exited.Wait(_options.StopTimeout))
			{
				_log.Warning("The host did not stop within {Timeout}; ending it", _options.StopTimeout);
				child.Kill();
			}
		}
		try
		{
			_run?.Wait(_options.StopTimeout);
		}
		catch (AggregateException e)
		{
			_log.Error(e.InnerException, "The launcher failed");
		}
	}

	private string versionExe(Version version) => Path.Combine(_options.Folders.VersionDir(version), Path.GetFileName(_options.InstalledExe));

	private async Task runAsync()
	{
		var folders = _options.Folders;
		var current = HostFolders.ReadVersion(folders.CurrentFile);
		var exe = current != null && File.Exists(versionExe(current)) ? versionExe(current) : _options.InstalledExe;
		// A version a host took and the launcher did not switch to yet.
		var trying = HostFolders.ReadVersion(folders.RequestFile);
		var previous = exe;

		while (!_stopping.IsCancellationRequested)
		{
			if (trying != null)
			{
				File.Delete(folders.RequestFile);
				File.Delete(folders.HealthyFile);
				previous = exe;
				exe = versionExe(trying);
				_log.Information("Switching the host from {Previous} to {Exe}", previous, exe);
			}

			using (var child = start(exe))
			{
				if (child == null)
				{
					if (trying != null)
					{
						exe = rollBack(trying, previous, "it could not be started");
						trying = null;
						continue;
					}
				}
				else
				{
					if (trying != null)
					{
						if (!await reportsHealthy(child, trying))
						{
							child.Kill();
							await child.Exited;
							exe = rollBack(trying, previous, $"it did not report itself healthy within {_options.HealthyTimeout}");
							trying = null;
							continue;
						}
						HostFolders.WriteVersion(folders.CurrentFile, trying);
						record(HostUpdateState.Succeeded, previous, trying, $"Version {trying} runs");
						trying = null;
					}

					var code = await child.Exited;
					_child = null;
					if (_stopping.IsCancellationRequested)
						return;
					if (code == LauncherContract.SwitchExitCode && HostFolders.ReadVersion(folders.RequestFile) is { } requested)
					{
						trying = requested;
						continue;
					}
					_log.Error("The host ended with exit code {Code}; starting it again in {Delay}", code, _options.RestartDelay);
				}
			}

			try
			{
				await Task.Delay(_options.RestartDelay, _stopping.Token);
			}
			catch (OperationCanceledException)
			{
				return;
			}
		}
	}

	private IHostProcess? start(string exe)
	{
		string[] arguments =
		[
			LauncherContract.HostSwitch,
			LauncherContract.InstallDirSwitch, Path.GetDirectoryName(_options.InstalledExe)!,
			LauncherContract.StateDirSwitch, _options.Folders.StateDir,
			.. _options.PassOn
		];
		try
		{
			return _child = _starter.Start(exe, arguments);
		}
		catch (Exception e)
		{
			_log.Error(e, "Could not start the host {Exe}", exe);
			return null;
		}
	}

	private async Task<bool> reportsHealthy(IHostProcess child, Version version)
	{
		var until = DateTime.UtcNow + _options.HealthyTimeout;
		while (DateTime.UtcNow < until && !child.Exited.IsCompleted)
		{
			if (HostFolders.ReadVersion(_options.Folders.HealthyFile) == version)
				return true;
			await Task.WhenAny(child.Exited, Task.Delay(250));
		}
		return false;
	}

	private string rollBack(Version version, string previous, string why)
	{
		record(HostUpdateState.RolledBack, previous, version, $"Version {version} was given up, as {why}; back to the previous version");
		return previous;
	}

	private void record(HostUpdateState state, string previous, Version version, string message)
	{
		_log.Information("Host update {State}: {Message}", state, message);
		_options.Folders.WriteOutcome(new HostUpdateOutcome
		{
			State = state,
			FromVersion = HostFolders.ExeVersion(previous, _options.ProductName)?.ToString() ?? previous,
			ToVersion = version.ToString(),
			Message = message,
			At = DateTime.UtcNow
		});
	}
}
