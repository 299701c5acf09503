/*
 * Exercises the external-arm pieces against the shared ork. These are the hosted service that
 * starts an IArm and starts it again on a Restart command or after an unhandled failure, the
 * command stream's silence timeout and retry back-off, the publisher registration, and the Serilog
 * sink that ships log events. Each test uses an arm id and key of its own, so what the ork records
 * for one test never mixes with another's.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Misadex.IntegrationHub.Models;
using Misadex.IntegrationHub.Models.ExternalArms;
using Serilog;
using Serilog.Context;

namespace Misadex.IntegrationHub.Tests;

public class ExternalArmTests
{
	/// <summary>
	/// Builds, without starting, a generic host whose services are filled in by the caller's
	/// registration.
	/// </summary>
	private static IHost host(Action<IServiceCollection> add)
	{
		var builder = Host.CreateApplicationBuilder();
		add(builder.Services);
		return builder.Build();
	}

	/// <summary>
	/// Fills the three settings every arm here needs; the base URL always comes from the shared ork
	/// instance.
	/// </summary>
	private static void configure(Models.ArmImplementation.ArmStaticConfiguration config, string id, string key)
	{
		config.ArmId = id;
		config.ApiKey = key;
		config.OrchestratorApiBaseUrl = OrkStandIn.Instance.BaseUrl;
	}

	/// <summary>The host starts the arm, carries out a command from the ork's stream and acknowledges it once.</summary>
	[Fact]
	public async Task HostedArmCarriesOutCommandsAndAcknowledgesThem()
	{
		var ork = OrkStandIn.Instance;
		using var app = host(s => s.AddIntegrationHubArm<CountingArm>(c => configure(c, "host-arm", "k8")));
		await app.StartAsync();
		var arm = app.Services.GetRequiredService<CountingArm>();
		// The first start must be seen before the command is sent, so that the later count of two
		// can only come from the command.
		await OrkStandIn.Until(() => Task.FromResult(arm.Starts == 1));

		var id = await ork.Command("host-arm", "Restart");
		// Waiting for the command id among the ork's acknowledgements means the command has been
		// carried out before the start count is checked.
		await OrkStandIn.Until(async () => (await ork.Received("acknowledgements", "host-arm")).Any(a => a.GetValue<string>() == id));
		Assert.Equal(2, arm.Starts);
		await app.StopAsync();
	}

	/// <summary>An arm that fails for good is started again after the restart delay.</summary>
	[Fact]
	public async Task HostStartsAFailedArmAgain()
	{
		var arm = new CountingArm();
		var config = new Models.ArmImplementation.ArmStaticConfiguration();
		configure(config, "host-arm", "k8");
		// The host is built by hand so the restart delay can be a tenth of a second. Fail raises
		// the arm's UnhandledException event, and the test expects the host to answer with a
		// second start.
		using var service = new ExternalArmHost<CountingArm>(arm, config, TimeSpan.FromMilliseconds(100));
		await service.StartAsync(CancellationToken.None);
		await OrkStandIn.Until(() => Task.FromResult(arm.Starts == 1));
		arm.Fail();
		await OrkStandIn.Until(() => Task.FromResult(arm.Starts == 2), 5);
		await service.StopAsync(CancellationToken.None);
	}

	/// <summary>A stream that stays silent is given up, and the wait before opening it again doubles up to its cap.</summary>
	[Fact]
	public async Task SilentCommandStreamTimesOutAndTheBackOffGrowsToItsCap()
	{
		// The default is kept so the finally block can put it back, since this static setting is
		// shared with every other stream.
		var silence = CommandStream.SilenceTimeout;
		using var client = new HttpClient { BaseAddress = new Uri(OrkStandIn.Instance.BaseUrl) };
		client.DefaultRequestHeaders.Add("X-API-Key", "log-arm||k10");
		await using var stream = await CommandStream.OpenAsync(client, "/arm/command", CancellationToken.None);
		// Shortened once the stream is open, as each read takes the timeout anew.
		CommandStream.SilenceTimeout = TimeSpan.FromMilliseconds(300);
		try
		{
			await Assert.ThrowsAsync<TimeoutException>(() => stream.ReadAsync(new byte[16]).AsTask());
		}
		finally
		{
			CommandStream.SilenceTimeout = silence;
		}

		// Delays are built from the first one, each passed through NextRetryDelay, until one
		// reaches the cap. The second must be four seconds, and a delay already at the cap must
		// stay there.
		var delays = new List<TimeSpan> { CommandStream.FirstRetryDelay };
		while (delays[^1] < CommandStream.MaxRetryDelay)
			delays.Add(CommandStream.NextRetryDelay(delays[^1]));
		Assert.Equal(TimeSpan.FromSeconds(4), delays[1]);
		Assert.Equal(CommandStream.MaxRetryDelay, CommandStream.NextRetryDelay(delays[^1]));
	}

	/// <summary>
	/// Configuration type for the publisher; the ork is expected to serve a Name of "publisher" for
	/// this arm.
	/// </summary>
	public record PublisherConfig(string Name);

	/// <summary>A publisher sends through the ork, with and without a routing key.</summary>
	[Fact]
	public async Task PublisherSendsThroughTheOrk()
	{
		var ork = OrkStandIn.Instance;
		using var app = host(s => s.AddIntegrationHubPublisher<PublisherConfig>(c => configure(c, "publisher-arm", "k9")));
		await app.StartAsync();
		var arm = app.Services.GetRequiredService<PublisherArm<PublisherConfig>>();
		// The arm's configuration is only checked once the arm reports it has started.
		await OrkStandIn.Until(() => Task.FromResult(arm.IsStarted));
		Assert.Equal("publisher", arm.Config.Name);

		var publisher = app.Services.GetRequiredService<IOrkPublisher>();
		var plain = Guid.NewGuid();
		var routed = Guid.NewGuid();
		await publisher.SendAsync(plain, "published", TopicType.Insert, new { A = 1 }, "Thing");
		await publisher.SendAsync(routed, "published", TopicType.Insert, new { A = 2 }, "Thing", "route-1");
		await app.StopAsync();

		var sent = await ork.Received("messages", "publisher-arm");
		// A send without a routing key must leave routingKey missing or null in the JSON the ork
		// received; the JsonNode indexer gives null in both cases.
		Assert.Null(sent.Single(m => m["id"]!.GetValue<Guid>() == plain)["routingKey"]);
		Assert.Equal("route-1", sent.Single(m => m["id"]!.GetValue<Guid>() == routed)["routingKey"]!.GetValue<string>());
	}

	/// <summary>Only the events of this arm reach the ork's log.</summary>
	[Fact]
	public async Task LogSinkShipsTheEventsOfItsArm()
	{
		var ork = OrkStandIn.Instance;
		var config = new Models.ArmImplementation.ArmStaticConfiguration();
		configure(config, "log-arm", "k10");
		// Enrich.FromLogContext copies the pushed ArmId onto each event, and the sink picks its
		// arm's events by that property. The using block disposes the logger, and with it the
		// sink, before the ork is asked.
		using (var logger = new LoggerConfiguration().Enrich.FromLogContext().WriteTo.IntegrationHubArm(config).CreateLogger())
		{
			using (LogContext.PushProperty("ArmId", "log-arm"))
				logger.Information("Shipped {Number}", 1);
			using (LogContext.PushProperty("ArmId", "other-arm"))
				logger.Information("Not shipped");
			// An event with no ArmId at all is left out as well, so the ork should hold exactly
			// one log for log-arm.
			logger.Information("Not shipped either");
		}

		// The lambda gives null until the ork holds at least one log, and the non-empty list after
		// that.
		var logs = await OrkStandIn.WaitFor(async () => await ork.Received("logs", "log-arm") is { Count: > 0 } l ? l : null);
		var entry = Assert.Single(logs);
		Assert.Equal("Shipped 1", entry["message"]!.GetValue<string>());
		Assert.Equal("log-arm", entry["armId"]!.GetValue<string>());
	}
}
