using System.Diagnostics;
using System.Runtime.InteropServices;
using Serilog;

namespace Misadex.IntegrationHub.ArmService.SelfUpdate;

/// <summary>
/// Starts the host as the leader of a process group of its own (through <c>setsid</c>), whose standard input the
/// launcher writes to. Its output goes to the launcher's console. As a Windows job object would, the group ends with
/// the host: once the host has exited, or is killed, every process it started (its arms) is killed too.
/// </summary>
public sealed class JobHostProcessStarter(ILogger log) : IHostProcessStarter
{
	public IHostProcess Start(string exe, IReadOnlyList<string> arguments)
	{
		var info = new ProcessStartInfo("setsid") { RedirectStandardInput = true, UseShellExecute = false };
		info.ArgumentList.Add(exe);
		foreach (var argument in arguments)
			info.ArgumentList.Add(argument);
		var process = Process.Start(info) ?? throw new InvalidOperationException("Could not start " + exe);
		log.Information("Started {Exe} as process {Id}", exe, process.Id);
		return new HostProcess(process);
	}

	private sealed class HostProcess(Process process) : IHostProcess
	{
		public int Id => process.Id;

		public Task<int> Exited { get; } = process.WaitForExitAsync().ContinueWith(_ =>
		{
			kill(-process.Id, SigKill);
			return process.ExitCode;
		});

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

		/// <summary>Kills the host's group: the host and its arms. A group that has ended already is left as it is.</summary>
		public void Kill() => kill(-process.Id, SigKill);

		public void Dispose() => process.Dispose();
	}

	private const int SigKill = 9;

	[DllImport("libc", SetLastError = true)]
	private static extern int kill(int pid, int signal);
}
