using System.Diagnostics;
using System.Text;
using Misadex.IntegrationHub.ArmService;
using Misadex.IntegrationHub.ArmService.SelfUpdate;

namespace Misadex.IntegrationHub.Tests;

public class ArmServiceTests
{
	private const string product = "Misadex.IntegrationHub.ArmService";

	/// <summary>A writer the arm program's output lines are written to, to be read while the arm runs.</summary>
	private sealed class Lines : StringWriter
	{
		public override void WriteLine(string? value)
		{
			lock (this)
				base.WriteLine(value);
		}

		public int Count(string text)
		{
			lock (this)
				return ToString().Split(Environment.NewLine).Count(l => l.Contains(text));
		}
	}

	private static ArmConfiguration config(string id, string key, string? url = null) => new()
	{
		ArmId = id,
		ApiKey = key,
		OrchestratorApiBaseUrl = url ?? OrkStandIn.Instance.BaseUrl,
		AssemblyExitTimeoutSeconds = 2,
		SecondsBeforeRestartingFailedArm = 1,
		HeartbeatInterval = null
	};

	/// <summary>The built service installed to run the given arm, with no state left.</summary>
	private static string installService(string armId, string key)
	{
		var install = OrkStandIn.Install("Misadex.IntegrationHub.ArmService", $"\"ArmId\": \"{armId}\", \"ApiKey\": \"{key}\"");
		var state = HostFolders.For(product, armId).StateDir;
		if (Directory.Exists(state))
			Directory.Delete(state, true);
		return install;
	}

	/// <summary>The ids of the running processes whose command line holds the given text.</summary>
	private static int[] processes(string commandLine)
	{
		bool holds(string folder)
		{
			try
			{
				return File.ReadAllText(Path.Combine(folder, "cmdline")).Contains(commandLine);
			}
			catch (IOException)
			{
				return false; // It has ended meanwhile.
			}
		}

		return Directory.GetDirectories("/proc").Where(holds).Select(d => int.TryParse(Path.GetFileName(d), out var id) ? id : 0)
			.Where(id => id > 0).ToArray();
	}

	/// <summary>
	/// The installed service started as its launcher runs its host, which runs the arm from the ork's
	/// package; custom command 1 reloads the arm, a command from the ork is carried out and acknowledged, heartbeats and
	/// logs reach the ork and the log files, and SIGTERM stops it all.
	/// </summary>
	[Fact]
	public async Task LauncherRunsTheHostWhichRunsTheArm()
	{
		var ork = OrkStandIn.Instance;
		var install = installService("service-arm", "k11");
		var state = HostFolders.For(product, "service-arm").StateDir;

		using var launcher = Process.Start(new ProcessStartInfo(Path.Combine(install, product), "--service") { RedirectStandardInput = true })!;
		await OrkStandIn.Until(async () => (await ork.Received("heartbeats", "service-arm")).Any(b => b["message"]?.GetValue<string>() == "Arm started"), 30);
		launcher.StandardInput.WriteLine("1");
		var command = await ork.Command("service-arm", "ReportStats");
		await OrkStandIn.Until(async () => (await ork.Received("logs", "service-arm")).Any(l => l["Message"]!.GetValue<string>().Contains("Greeted 0 times")), 30);
		await OrkStandIn.Until(async () => (await ork.Received("logs", "service-arm")).Any(l => l["Message"]!.GetValue<string>() == "Arm service-arm reloading..."));
		Assert.Contains(await ork.Received("acknowledgements", "service-arm"), a => a.GetValue<string>() == command);

		Process.Start("kill", ["-TERM", launcher.Id.ToString()]).WaitForExit();
		Assert.True(launcher.WaitForExit(30000));
		Assert.Equal(0, launcher.ExitCode);
		var beats = await ork.Received("heartbeats", "service-arm");
		Assert.Equal("ArmService", beats[^1]["type"]!.GetValue<string>());
		Assert.True(beats[^1]["stopped"]!.GetValue<bool>());
		Assert.True(File.Exists(Path.Combine(install, "logs", "log-arm-service-arm", "log-ArmService.txt")));
		Assert.True(File.Exists(Path.Combine(state, "healthy")));
	}

	/// <summary>
	/// A host that ends without stopping its arm (here killed) takes the arm along, and the new host the
	/// launcher starts runs the one arm.
	/// </summary>
	[Fact]
	public async Task HostThatEndsTakesItsArmAlong()
	{
		var install = installService("orphan-arm", "k15");
		using var launcher = Process.Start(new ProcessStartInfo(Path.Combine(install, product), "--service") { RedirectStandardInput = true })!;
		var arms = Array.Empty<int>();
		await OrkStandIn.Until(() => Task.FromResult((arms = processes("--arm=orphan-arm")).Length == 1), 30);
		var host = processes("--install-dir\0" + install).Single();

		Process.Start("kill", ["-KILL", host.ToString()]).WaitForExit();
		await OrkStandIn.Until(() => Task.FromResult(processes("--arm=orphan-arm").Any(arm => arm != arms[0])), 30);
		Assert.Single(processes("--arm=orphan-arm"));

		Process.Start("kill", ["-TERM", launcher.Id.ToString()]).WaitForExit();
		Assert.True(launcher.WaitForExit(30000));
		Assert.Empty(processes("--arm=orphan-arm"));
	}

	/// <summary>
	/// An arm service without a pool carries out each command once and acknowledges it once, and forwards
	/// the arm's notifications to its Monitor.
	/// </summary>
	[Fact]
	public async Task ArmServiceHandlesEachCommandOnceAndForwardsNotifications()
	{
		var ork = OrkStandIn.Instance;
		var output = new Lines();
		var service = new TheArmService(config("runner-arm", "k12"), false, console: output);
		await service.Start();
		await OrkStandIn.Until(() => Task.FromResult(output.Count("Initializing arm") == 1));

		await ork.Command("runner-arm", "Restart", "restart-1");
		await OrkStandIn.Until(async () => (await ork.Received("acknowledgements", "runner-arm")).Count == 1);
		// The same command again is not carried out again.
		await ork.Command("runner-arm", "Restart", "restart-1");
		await ork.Post("runner-arm", "k12", "runner-greetings", "Greeting", new { Name = " " });
		await OrkStandIn.Until(async () => (await ork.Received("notifications", "monitor-key")).Any(n => n["systemName"]!.GetValue<string>() == "runner-arm"));
		await service.Stop();

		Assert.Equal(2, output.Count("Initializing arm"));
		Assert.Single(await ork.Received("acknowledgements", "runner-arm"));
		var beat = (await ork.Received("heartbeats", "runner-arm")).Last(b => b["type"]!.GetValue<string>() == "ArmService");
		Assert.Equal("restart-1", beat["commands"]![0]!["id"]!.GetValue<string>());
		await service.Release();
	}

	/// <summary>No settings, a disabled Monitor and incomplete settings give the connection that reports nothing.</summary>
	[Fact]
	public void MonitorIsReportedToOnlyWhenEnabledAndComplete()
	{
		GetMonitorSettingsResponse settings(bool enabled, string? key) =>
			new() { Enabled = enabled, Url = "http://127.0.0.1:1/monitor", ApplicationName = "Hub", ClientKey = key };

		Assert.Same(Monitor.Client.NoMonitor.Client, MonitorConnector.Create(null, "arm", Serilog.Log.Logger));
		Assert.Same(Monitor.Client.NoMonitor.Client, MonitorConnector.Create(settings(false, "key"), "arm", Serilog.Log.Logger));
		Assert.Same(Monitor.Client.NoMonitor.Client, MonitorConnector.Create(settings(true, null), "arm", Serilog.Log.Logger));
		Assert.NotSame(Monitor.Client.NoMonitor.Client, MonitorConnector.Create(settings(true, "key"), "arm", Serilog.Log.Logger));
	}

	/// <summary>An arm that dies is started again after SecondsBeforeRestartingFailedArm.</summary>
	[Fact]
	public async Task ArmThatDiesIsStartedAgain()
	{
		var output = new Lines();
		var service = new TheArmService(config("dying-arm", "k13"), false, "test-pool", output);
		await service.Start(true);
		await OrkStandIn.Until(() => Task.FromResult(output.Count("Initializing arm") >= 2), 20);
		await service.Stop(true);
		await service.Release();
	}

	/// <summary>An arm that does not exit after EXIT within AssemblyExitTimeoutSeconds is ended.</summary>
	[Fact]
	public async Task ArmThatDoesNotExitIsEnded()
	{
		var output = new Lines();
		TheArmService service;
		using (var ork = new OrkStandIn())
		{
			service = new TheArmService(config("stuck-arm", "k14", ork.BaseUrl), false, "test-pool", output);
			await service.Start(true);
			await OrkStandIn.Until(() => Task.FromResult(output.Count("Initializing arm") == 1));
		}

		// With its ork gone the arm waits between retries and cannot stop in time.
		await OrkStandIn.Until(() => Task.FromResult(output.Count("Error calling API") > 0));
		var stopping = Stopwatch.StartNew();
		await service.Stop(true);
		Assert.InRange(stopping.Elapsed, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(15));
		Assert.Equal(0, output.Count("stopped gracefully"));
		await service.Release();
	}
}
