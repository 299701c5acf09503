/*
 * Registers a Serilog sub-logger that keeps only events whose ArmId property equals this arm's id
 * and ships them batched to the ork.
 */
using Serilog;
using Serilog.Configuration;
using Serilog.Events;

namespace Misadex.IntegrationHub.Models.ExternalArms;

public static class ArmLogShippingSinkExtensions
{
	public static LoggerConfiguration IntegrationHubArm(this LoggerSinkConfiguration writeTo, ArmImplementation.ArmStaticConfiguration arm, LogEventLevel restrictedToMinimumLevel = LogEventLevel.Information)
	{
		return writeTo.Logger(lc => {
			// Events without a string ArmId are dropped; a batch holds at most 100 events.
			lc.Enrich.FromLogContext()
				.Filter.ByIncludingOnly(e =>
					e.Properties.TryGetValue("ArmId", out var v)
					&& v is Serilog.Events.ScalarValue { Value: string id }
					&& id == arm.ArmId)
				.WriteTo.Sink(new ArmLogShippingSink(arm), new BatchingOptions { BatchSizeLimit = 100, BufferingTimeLimit = TimeSpan.FromSeconds(2), QueueLimit = 10000 }, restrictedToMinimumLevel);
		});
	}
}
