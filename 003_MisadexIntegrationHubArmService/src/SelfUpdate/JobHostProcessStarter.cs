using System.Diagnostics;
using Serilog;

namespace Misadex.IntegrationHub.ArmService.SelfUpdate;

/// <summary>
/// Starts the host as a process of its own, whose standard input the launcher writes to. Its output goes to the
/// launcher's console. (A Windows job object would end the child with the launcher; here the launcher ends it itself.)
/// </summary>
public sealed class JobHostProcessStarter(ILogger log) : IHostProcessStarter
{
	public IHostProcess Start(string exe, IReadOnlyList<string> arguments)
	{
		var info = new ProcessStartInfo(exe) { RedirectStandardInput = true, UseShellExecute = false };
		foreach (var argument in arguments)
			info.ArgumentList.Add(argument);
		var process = Process.Start(info) ?? throw new InvalidOperationException("Could not start " + exe);
		log.Information("Started {Exe} as process {Id}", exe, process.Id);
		return new HostProcess(process);
	}

	private sealed class HostProcess(Process process) : IHostProcess
	{
		public int Id => process.Id;

		public Task<int> Exited { get; } = process.WaitForExitAsync().ContinueWith(_ => process.ExitCode);

		public bool TrySend(string line)
		{
			try
			{
				process.StandardInput.WriteLine(line);
				process.StandardInput.Flush();
				return true;
			}
			catch (Exception e) when (e is IOException or InvalidOperationException or ObjectDisposedException)
			{
				return false;
			}
		}

		public void Kill()
		{
			try
			{
				process.Kill(true);
			}
			catch (InvalidOperationException)
			{
				// It has exited already.
			}
		}

		public void Dispose() => process.Dispose();
	}
}
