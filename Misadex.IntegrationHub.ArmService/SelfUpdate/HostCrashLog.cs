using Serilog;

namespace Misadex.IntegrationHub.ArmService.SelfUpdate;

/// <summary>
/// The host's last words: an unhandled exception is logged as fatal, and the log is flushed before the host ends.
/// </summary>
public static class HostCrashLog
{
	public static void Install(ILogger log)
	{
		AppDomain.CurrentDomain.UnhandledException += (_, e) =>
		{
			log.Fatal(e.ExceptionObject as Exception, "Unhandled exception; the host ends");
			Log.CloseAndFlush();
		};
	}

	/// <summary>Flushes the log and ends the process with the code.</summary>
	public static void Exit(int code)
	{
		Log.CloseAndFlush();
		Environment.Exit(code);
	}
}
