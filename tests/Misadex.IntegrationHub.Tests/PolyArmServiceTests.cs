using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Misadex.IntegrationHub.PolyArmService;
using PolyArm = Misadex.IntegrationHub.PolyArmService.PolyArmService;

namespace Misadex.IntegrationHub.Tests;

public class PolyArmServiceTests
{
	private const string product = "Misadex.IntegrationHub.PolyArmService";

	private static async Task<int> starts(string armId) =>
		(await OrkStandIn.Instance.Received("heartbeats", armId)).Count(b => b["message"]?.GetValue<string>() == "Started" && !b["stopped"]!.GetValue<bool>());

	private static async Task<bool> started(string armId) => await starts(armId) > 0;

	/// <summary>
	/// The pool started as its launcher runs its host, which runs the enabled arms of the pool and not the
	/// disabled one; the pool beats as a pool, and each log entry carries its arm's id; SIGTERM stops it all.
	/// </summary>
	[Fact]
	public async Task LauncherRunsTheEnabledArmsOfThePool()
	{
		var ork = OrkStandIn.Instance;
		var install = OrkStandIn.Install("Misadex.IntegrationHub.PolyArmService", "\"PoolId\": \"service-pool\", \"PoolApiKey\": \"pk\"");

		using var launcher = Process.Start(new ProcessStartInfo(Path.Combine(install, product), "--service") { RedirectStandardInput = true })!;
		await OrkStandIn.Until(async () => await started("pool-1") && await started("pool-2"), 30);
		await OrkStandIn.Until(async () => (await ork.Received("logs", "service-pool")).Any(l => l["ArmId"]?.GetValue<string>() == "pool-2"));
		Process.Start("kill", ["-TERM", launcher.Id.ToString()]).WaitForExit();
		Assert.True(launcher.WaitForExit(30000));

		Assert.Empty(await ork.Received("heartbeats", "pool-3"));
		var beats = await ork.Received("heartbeats", "service-pool");
		Assert.All(beats, b => Assert.Equal("PolyArmService", b["type"]!.GetValue<string>()));
		Assert.NotNull(beats[0]["assemblyVersion"]);
		Assert.True(beats[^1]["stopped"]!.GetValue<bool>());
		var logged = (await ork.Received("logs", "service-pool")).Select(l => l["ArmId"]!.GetValue<string>()).ToHashSet();
		Assert.Superset(new HashSet<string> { "service-pool", "pool-1", "pool-2" }, logged);
		Assert.DoesNotContain("pool-3", logged);
	}

	/// <summary>
	/// Reload releases an arm removed from the pool, starts again one with a new API key or a changed enabled flag,
	/// starts a new one, and is handled and acknowledged once; Restart stops the arms and starts them again.
	/// </summary>
	[Fact]
	public async Task ReloadReconcilesTheArmsOfThePool()
	{
		var ork = OrkStandIn.Instance;
		var config = new PolyArmConfiguration(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
		{
			["LogBaseDir"] = Path.GetTempPath(), ["PoolId"] = "reconcile-pool", ["PoolApiKey"] = "rk",
			["OrchestratorApiBaseUrl"] = ork.BaseUrl, ["AssemblyExitTimeoutSeconds"] = "5", ["SecondsBeforeRestarting"] = "1", ["HeartbeatIntervalMinutes"] = "0"
		}).Build());
		var pool = new PolyArm(config, dumpEnv: false);
		await pool.Initialize(assembliesOnly: false);
		await pool.StartAll(assembliesOnly: false);
		await OrkStandIn.Until(async () => await started("rec-1") && await started("rec-2"));

		OrkStandIn.Change(data =>
		{
			data["pools"]!.AsArray().Single(p => p!["id"]!.GetValue<string>() == "reconcile-pool")!["arms"] = JsonNode.Parse(
				"""[ { "id": "rec-2", "enabled": true }, { "id": "rec-3", "enabled": true }, { "id": "rec-4", "enabled": true } ]""");
			data["arms"]!.AsArray().Single(a => a!["id"]!.GetValue<string>() == "rec-2")!["key"] = "r2-new";
		});
		var rec2Starts = await starts("rec-2");
		await ork.Command("reconcile-pool", "Reload", "reload-1");
		await OrkStandIn.Until(async () => (await ork.Received("acknowledgements", "reconcile-pool")).Count == 1, 30);
		// The new key is the one the stand-in takes rec-2's heartbeats with now.
		await OrkStandIn.Until(async () => await started("rec-3") && await started("rec-4") && await starts("rec-2") > rec2Starts, 30);
		Assert.True((await ork.Received("heartbeats", "rec-1"))[^1]["stopped"]!.GetValue<bool>());

		var rec3Starts = await starts("rec-3");
		var restart = await ork.Command("reconcile-pool", "Restart");
		await OrkStandIn.Until(async () => (await ork.Received("acknowledgements", "reconcile-pool")).Count == 2, 30);
		await OrkStandIn.Until(async () => await starts("rec-3") > rec3Starts);
		await pool.Stop();

		Assert.Equal(["reload-1", restart], (await ork.Received("acknowledgements", "reconcile-pool")).Select(a => a.GetValue<string>()));
		Assert.Equal(1, await starts("rec-1"));
		foreach (var arm in new[] { "rec-2", "rec-3", "rec-4" })
			Assert.True((await ork.Received("heartbeats", arm))[^1]["stopped"]!.GetValue<bool>());
		int reloads(JsonNode beat) => beat["commands"]!.AsArray().Count(c => c!["id"]!.GetValue<string>() == "reload-1");
		var poolBeats = await ork.Received("heartbeats", "reconcile-pool");
		Assert.Contains(poolBeats, b => reloads(b) == 1);
		Assert.All(poolBeats, b => Assert.InRange(reloads(b), 0, 1));

		// Initialized again after the stop, the pool beats again.
		await pool.Initialize(assembliesOnly: false);
		Assert.False((await ork.Received("heartbeats", "reconcile-pool"))[^1]["stopped"]!.GetValue<bool>());
	}

	/// <summary>A stop while the command listener waits to listen again, after the stream failed, ends it quietly.</summary>
	[Fact]
	public async Task CommandListenerStoppedWhileWaitingToListenAgainEnds()
	{
		using var stop = new CancellationTokenSource();
		using var client = new PolyArmApiClient("reconcile-pool", "not-the-key", OrkStandIn.Instance.BaseUrl);
		var listening = client.ListenForCommands(_ => Task.CompletedTask, stop.Token);
		// Refused at once, the listener waits two seconds before it listens again.
		await Task.Delay(1000);
		await stop.CancelAsync();
		await listening;
	}
}
