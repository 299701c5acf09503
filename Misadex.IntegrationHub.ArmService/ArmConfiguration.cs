using Microsoft.Extensions.Configuration;
using Topshelf;

namespace Misadex.IntegrationHub.ArmService;

/// <summary>
/// The settings of one arm service, read from appsettings.json, or set one by one for each arm of a pool.
/// </summary>
public class ArmConfiguration
{
	public int AssemblyExitTimeoutSeconds { get; set; } = 60;
	public int SecondsBeforeRestartingFailedArm { get; set; } = 300;
	public TimeSpan? HeartbeatInterval { get; set; } = TimeSpan.FromMinutes(1);

	public ArmConfiguration()
	{
	}

	/// <summary>
	/// Reads the keys, and their defaults, of the pool's configuration; the four string settings must be present.
	/// </summary>
	public ArmConfiguration(IConfiguration config)
	{
		LogBaseDir = config["LogBaseDir"] ?? throw new HostConfigurationException("Configuration missing 'LogBaseDir'");
		ArmId = config["ArmId"] ?? throw new HostConfigurationException("Configuration missing 'ArmId'");
		ApiKey = config["ApiKey"] ?? throw new HostConfigurationException("Configuration missing 'ApiKey'");
		OrchestratorApiBaseUrl = config["OrchestratorApiBaseUrl"]
		                         ?? throw new HostConfigurationException("Configuration missing 'OrchestratorApiBaseUrl'");
		if (int.TryParse(config["AssemblyExitTimeoutSeconds"], out var timeout) && timeout > 0)
			AssemblyExitTimeoutSeconds = timeout;
		if (int.TryParse(config["SecondsBeforeRestarting"], out var restart) && restart > 0)
			SecondsBeforeRestartingFailedArm = restart;
		if (int.TryParse(config["HeartbeatIntervalMinutes"], out var minutes))
			HeartbeatInterval = minutes < 1 ? null : TimeSpan.FromMinutes(minutes);
	}

	public string LogBaseDir { get; set; } = string.Empty;
	public string ArmId { get; set; } = string.Empty;
	public string ApiKey { get; set; } = string.Empty;
	public string OrchestratorApiBaseUrl { get; set; } = string.Empty;
}
