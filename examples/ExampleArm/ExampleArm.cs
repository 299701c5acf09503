using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Misadex.IntegrationHub.Models;
using Misadex.IntegrationHub.Models.ArmImplementation;
using Misadex.IntegrationHub.Models.ExternalArms;
using Serilog;

namespace ExampleArm;

/// <summary>
/// Answers each greeting posted for it with a reply on the topic its configuration names.
/// </summary>
public class GreeterArm : MessageHandlerArmBase<MessageHandlerBaseConfig, Greeting, Reply>
{
	/// <summary>
	/// Runs the arm as an arm program; with <c>--hosted</c>, as an external arm in a host of its own, whose logs go to
	/// the ork. Both read ARMID, APIKEY and ORCHESTRATOR_API_BASE_URL.
	/// </summary>
	public static async Task<int> Main(string[] args)
	{
		if (!args.Contains("--hosted"))
			return await ArmEntryPoint<GreeterArm>.Main(args);

		var config = new ArmStaticConfiguration();
		config.LoadFromEnvironmentVariables();
		Log.Logger = new LoggerConfiguration().Enrich.FromLogContext().WriteTo.Console().WriteTo.IntegrationHubArm(config).CreateLogger();
		var builder = Host.CreateApplicationBuilder();
		builder.Services.AddIntegrationHubArm<GreeterArm>(c =>
		{
			c.ArmId = config.ArmId;
			c.ApiKey = config.ApiKey;
			c.OrchestratorApiBaseUrl = config.OrchestratorApiBaseUrl;
		});
		await builder.Build().RunAsync();
		await Log.CloseAndFlushAsync();
		return 0;
	}

	private int _greeted;

	protected override string PayloadType => "Greeting";
	protected override string EntityName => "reply";
	protected override TimeSpan? DefaultRetryInterval => null;

	protected override async Task<RecipientArmStatus> HandleMessage(Greeting payload, List<LogMessage> log)
	{
		if (string.IsNullOrWhiteSpace(payload.Name))
		{
			ArmMonitorNotification.Send("Arm " + StaticConfig.ArmId + " got a greeting without a name", "greetings", 1);
			return RecipientArmStatus.Poison;
		}
		Log.Information("Greeted by {Name}", payload.Name);
		log.Add(new LogMessage { Severity = ActivitySeverity.Information, Message = "Answered " + payload.Name });
		await SendMessageToOrk(new Reply("Hello, " + payload.Name), TopicType.Insert);
		Interlocked.Increment(ref _greeted);
		return RecipientArmStatus.Success;
	}

	public override Task<string> ReportStats() => Task.FromResult($"Greeted {_greeted} times");

	/// <summary>The example arm of the Ork stand-in's data file, at its default address.</summary>
	public override ArmStaticConfiguration GetDebugConfiguration() => new()
	{
		ArmId = "example-arm",
		ApiKey = "example-key",
		OrchestratorApiBaseUrl = "http://127.0.0.1:5080"
	};
}

public record Greeting(string Name);

public record Reply(string Text);
