using Misadex.IntegrationHub.Models;
using Misadex.IntegrationHub.Models.ArmImplementation;

namespace Misadex.IntegrationHub.Tests;

public class ArmBaseTests
{
	/// <summary>DoWork runs every polling interval, and the arm beats as it starts and stops.</summary>
	[Fact]
	public async Task PeriodicArmWorksEveryInterval()
	{
		var ork = OrkStandIn.Instance;
		var arm = new CountingPeriodicArm();
		await arm.Start(Arms.Config("periodic-arm", "k2"));
		await OrkStandIn.Until(() => Task.FromResult(arm.Runs >= 2), 10);
		await arm.Stop();

		var beats = await ork.Received("heartbeats", "periodic-arm");
		Assert.Equal("Started", beats[0]["message"]!.GetValue<string>());
		Assert.True(beats[^1]["stopped"]!.GetValue<bool>());
	}

	/// <summary>A refused configuration does no work, and says why in the heartbeat.</summary>
	[Fact]
	public async Task PeriodicArmWithRefusedConfigurationDoesNoWork()
	{
		var ork = OrkStandIn.Instance;
		var arm = new CountingPeriodicArm { Refusal = "no target" };
		await arm.Start(Arms.Config("refused-arm", "k3"));
		await Task.Delay(1500);
		await arm.Stop();

		Assert.Equal(0, arm.Runs);
		Assert.Contains(await ork.Received("heartbeats", "refused-arm"), b => b["message"]!.GetValue<string>() == "Configuration refused: no target");
	}

	/// <summary>DoWork runs on the schedule of the configuration, every minute here once the arm is reloaded with it.</summary>
	[Fact]
	public async Task CrontabArmWorksOnItsSchedule()
	{
		var arm = new CountingCronArm();
		await arm.Start(Arms.Config("cron-arm", "k4"));
		OrkStandIn.Change(data => data["arms"]!.AsArray().Single(a => a!["id"]!.GetValue<string>() == "cron-arm")!["config"]!["crontabExpressions"] = "* * * * *");
		using var client = new OrkApiClient("cron-arm", "k4", OrkStandIn.Instance.BaseUrl, CancellationToken.None);
		await OrkStandIn.Until(async () => (await client.GetConfig<CrontabArmBaseConfig>()).CrontabExpressions == "* * * * *");
		await arm.Reload();
		await OrkStandIn.Until(() => Task.FromResult(arm.Runs >= 1), 75);
		await arm.Stop();
	}

	/// <summary>
	/// A known payload is handled and answered; an unknown payload type and a failing handler poison their messages;
	/// each status reaches the ork.
	/// </summary>
	[Fact]
	public async Task MessageHandlerHandlesKnownPayloadsAndPoisonsTheRest()
	{
		var ork = OrkStandIn.Instance;
		var arm = new PingArm();
		await arm.Start(Arms.Config("handler-arm", "k5"));
		var good = await ork.Post("handler-arm", "k5", "pings", "Ping", new { Text = "hi", Fail = false });
		var failing = await ork.Post("handler-arm", "k5", "pings", "Ping", new { Text = "no", Fail = true });
		var unknown = await ork.Post("handler-arm", "k5", "pings", "Pang", new { Text = "?" });
		var statuses = await OrkStandIn.WaitFor(async () => await ork.Statuses("handler-arm") is { Count: 3 } s ? s : null);
		await arm.Stop();

		Assert.Equal("Success", statuses[good.ToString()]);
		Assert.Equal("Poison", statuses[failing.ToString()]);
		Assert.Equal("Poison", statuses[unknown.ToString()]);
		var sent = Assert.Single(await ork.Received("messages", "handler-arm"), m => m["topic"]!.GetValue<string>() == "pongs");
		Assert.Equal("hi", sent["payload"]!["Text"]!.GetValue<string>());
		var beats = await ork.Received("heartbeats", "handler-arm");
		Assert.Equal(1, beats[^1]["messagesProcessed"]!.GetValue<long>());
		Assert.Equal(2, beats[^1]["poisonMessages"]!.GetValue<long>());
	}

	/// <summary>
	/// Reloaded while a handler runs past the stop's wait, the arm goes on with one polling loop, the new one.
	/// </summary>
	[Fact]
	public async Task MessageHandlerReloadedDuringALongHandlerPollsWithOneLoop()
	{
		var ork = OrkStandIn.Instance;
		var arm = new SlowPingArm();
		await arm.Start(Arms.Config("slow-arm", "k16"));
		var held = await ork.Post("slow-arm", "k16", "slow", "Ping", new Ping("hold", false));
		await OrkStandIn.Until(() => Task.FromResult(arm.Handling == 1));
		// The stop gives up waiting for the handler after about 32 seconds, and the arm starts again.
		await arm.Reload();
		arm.Release.SetResult();
		await OrkStandIn.Until(async () => (await ork.Statuses("slow-arm")).ContainsKey(held.ToString()));
		// Time for the loop from before the reload to see that it was stopped.
		await Task.Delay(3000);
		await ork.Post("slow-arm", "k16", "slow", "Ping", new Ping("one", false));
		await ork.Post("slow-arm", "k16", "slow", "Ping", new Ping("two", false));
		await OrkStandIn.Until(() => Task.FromResult(arm.Handled == 3));
		await arm.Stop();

		Assert.Equal(1, arm.MostAtOnce);
	}
}
