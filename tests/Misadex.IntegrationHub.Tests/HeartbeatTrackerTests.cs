/*
 * Checks ArmHeartbeatTracker against the ork. A message and counts set before the first beat must
 * appear in every beat sent at the 200 ms interval. SetStopped followed by a direct SendHeartbeat
 * must mark the latest beat stopped. Cancelling the token given to the constructor must end the
 * periodic beats.
 */
using Misadex.IntegrationHub.Models.ArmImplementation;

namespace Misadex.IntegrationHub.Tests;

public class HeartbeatTrackerTests
{
	/// <summary>The tracker beats every interval with its counts, and once more when told it stopped.</summary>
	[Fact]
	public async Task TrackerBeatsEveryIntervalWithItsCounts()
	{
		var ork = OrkStandIn.Instance;
		using var cts = new CancellationTokenSource();
		var tracker = new ArmHeartbeatTracker("pool-1", "heartbeat-arm", "k7", ork.BaseUrl, cts.Token, TimeSpan.FromMilliseconds(200));
		tracker.SetMessage("Working");
		tracker.TrackMessageProcessed();
		tracker.TrackPoisonMessage();
		tracker.TrackMessageSent();
		tracker.TrackMessageSent();

		var beats = await OrkStandIn.WaitFor(async () => await ork.Received("heartbeats", "heartbeat-arm") is { Count: >= 2 } b ? b : null);
		Assert.All(beats, b =>
		{
			Assert.Equal("Arm", b["type"]!.GetValue<string>());
			Assert.Equal("pool-1", b["parentId"]!.GetValue<string>());
			Assert.Equal("Working", b["message"]!.GetValue<string>());
			Assert.Equal(1, b["messagesProcessed"]!.GetValue<long>());
			Assert.Equal(1, b["poisonMessages"]!.GetValue<long>());
			Assert.Equal(2, b["messagesSent"]!.GetValue<long>());
		});

		tracker.SetStopped();
		await tracker.SendHeartbeat();
		Assert.True((await ork.Received("heartbeats", "heartbeat-arm"))[^1]["stopped"]!.GetValue<bool>());

		// After cancellation at most one more beat may arrive, one already under way, over three
		// intervals of waiting.
		cts.Cancel();
		var count = (await ork.Received("heartbeats", "heartbeat-arm")).Count;
		await Task.Delay(600);
		Assert.InRange((await ork.Received("heartbeats", "heartbeat-arm")).Count, count, count + 1);
	}
}
