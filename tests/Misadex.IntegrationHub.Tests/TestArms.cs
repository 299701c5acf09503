/*
 * Test arms shared by the other tests. Each is built on an arm base class and does the least work
 * that still lets a test see what the base did: counting runs or starts, returning a refusal the
 * test sets, answering a ping or throwing when told to, or measuring how many handlers run at
 * once. None of them supports a debug configuration.
 */
using Misadex.IntegrationHub.Models;
using Misadex.IntegrationHub.Models.ArmImplementation;

namespace Misadex.IntegrationHub.Tests;

public static class Arms
{
	public static ArmStaticConfiguration Config(string id, string key) => new()
	{
		ArmId = id,
		ApiKey = key,
		OrchestratorApiBaseUrl = OrkStandIn.Instance.BaseUrl,
		HeartbeatInterval = null
	};
}

public class CountingPeriodicArm : PeriodicArmBase<PeriodicArmBaseConfig>
{
	/// <summary>
	/// Incremented with Interlocked, as DoWork may run on a different thread from the test that
	/// reads the count.
	/// </summary>
	public int Runs;
	/// <summary>
	/// A test sets this to make the arm report it as its configuration error.
	/// </summary>
	public string? Refusal;

	protected override Task DoWork()
	{
		Interlocked.Increment(ref Runs);
		return Task.CompletedTask;
	}

	protected override string? ConfigurationError() => Refusal;

	public override ArmStaticConfiguration GetDebugConfiguration() => throw new NotSupportedException();
}

public class CountingCronArm : CrontabArmBase<CrontabArmBaseConfig>
{
	public int Runs;

	protected override Task DoWork()
	{
		Interlocked.Increment(ref Runs);
		return Task.CompletedTask;
	}

	public override ArmStaticConfiguration GetDebugConfiguration() => throw new NotSupportedException();
}

public record Ping(string Text, bool Fail);

public record Pong(string Text);

public class PingArm : MessageHandlerArmBase<MessageHandlerBaseConfig, Ping, Pong>
{
	protected override string PayloadType => "Ping";
	protected override string EntityName => "pong";
	protected override TimeSpan? DefaultRetryInterval => null;

	/// <summary>
	/// A ping marked Fail throws, which leaves the status to the base class. Any other ping sends a
	/// Pong with the same text as an insert and succeeds.
	/// </summary>
	protected override async Task<RecipientArmStatus> HandleMessage(Ping payload, List<LogMessage> log)
	{
		if (payload.Fail)
			throw new InvalidOperationException("Told to fail");
		await SendMessageToOrk(new Pong(payload.Text), TopicType.Insert);
		return RecipientArmStatus.Success;
	}

	public override ArmStaticConfiguration GetDebugConfiguration() => throw new NotSupportedException();
}

/// <summary>Holds a ping "hold" until released, takes two seconds over any other, and counts how many it handles at once.</summary>
public class SlowPingArm : MessageHandlerArmBase<MessageHandlerBaseConfig, Ping>
{
	public readonly TaskCompletionSource Release = new();
	public int Handling, MostAtOnce, Handled;

	protected override string PayloadType => "Ping";
	protected override string EntityName => "ping";
	protected override TimeSpan? DefaultRetryInterval => null;

	protected override async Task<RecipientArmStatus> HandleMessage(Ping payload, List<LogMessage> log)
	{
		// Handling and MostAtOnce change under one lock, so the peak counts every handler running
		// at the same moment.
		lock (Release)
			MostAtOnce = Math.Max(MostAtOnce, ++Handling);
		// Completing Release lets every held ping finish together.
		await (payload.Text == "hold" ? Release.Task : Task.Delay(2000));
		lock (Release)
		{
			Handling--;
			Handled++;
		}
		return RecipientArmStatus.Success;
	}

	public override ArmStaticConfiguration GetDebugConfiguration() => throw new NotSupportedException();
}

/// <summary>An arm that only counts its starts and can fail on demand.</summary>
public class CountingArm : IArm
{
	/// <summary>
	/// Incremented with Interlocked, as the host may call Start again while a test reads the count.
	/// </summary>
	public int Starts;

	public Task Start(ArmStaticConfiguration config)
	{
		Interlocked.Increment(ref Starts);
		return Task.CompletedTask;
	}

	public Task Stop() => Task.CompletedTask;
	public Task Reload() => Task.CompletedTask;
	public Task<string> ReportStats() => Task.FromResult("counted");
	public event UnhandledExceptionEventHandler? UnhandledException;
	/// <summary>
	/// Raises UnhandledException with IsTerminating set to true.
	/// </summary>
	public void Fail() => UnhandledException?.Invoke(this, new UnhandledExceptionEventArgs(new InvalidOperationException("Failed"), true));
	public ArmStaticConfiguration GetDebugConfiguration() => throw new NotSupportedException();
}
