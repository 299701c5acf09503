/*
 * Reads the pool host's settings from IConfiguration. Four string keys are required and throw
 * HostConfigurationException if they are absent. Three numeric keys are optional and overwrite the
 * property defaults only when they parse.
 */
using Microsoft.Extensions.Configuration;
using Topshelf;

namespace Misadex.IntegrationHub.PolyArmService;

public class PolyArmConfiguration
{
    public int AssemblyExitTimeoutSeconds { get; set; } = 60;
    public int SecondsBeforeRestartingFailedArm { get; set; } = 300;
    public TimeSpan? HeartbeatInterval { get; set; } = TimeSpan.FromMinutes(1);
        
    public PolyArmConfiguration(IConfiguration config)
    {
        // A key that is present with an empty value passes this check, because only null throws.
        LogBaseDir = config["LogBaseDir"]
                     ?? throw new HostConfigurationException("Configuration missing 'LogBaseDir'");
        PoolId = config["PoolId"]
                       ?? throw new HostConfigurationException("Configuration missing 'PoolId'");
        PoolApiKey = config["PoolApiKey"]
                             ?? throw new HostConfigurationException("Configuration missing 'PoolApiKey'");
        OrchestratorApiBaseUrl = config["OrchestratorApiBaseUrl"]
                                 ?? throw new HostConfigurationException("Configuration missing 'OrchestratorApiBaseUrl'");
        // Values that are unparseable, zero or negative keep the default. For example, "0" or
        // "abc" leave 60.
        if (int.TryParse(config["AssemblyExitTimeoutSeconds"], out var timeout) && timeout > 0)
        {
            AssemblyExitTimeoutSeconds = timeout;
        }
        // The key read here is "SecondsBeforeRestarting", not the property's own name.
        if (int.TryParse(config["SecondsBeforeRestarting"], out var restart) && restart > 0)
        {
            SecondsBeforeRestartingFailedArm = restart;
        }
        // Unlike the settings above, a parsed value below 1 sets the interval to null instead of
        // being ignored. A missing or unparseable value keeps one minute.
        if (int.TryParse(config["HeartbeatIntervalMinutes"], out int minutes))
        {
            if (minutes < 1) { HeartbeatInterval = null; }
            else { HeartbeatInterval = TimeSpan.FromMinutes(minutes); }
        }
    }

    public string LogBaseDir { get; set; }
    public string PoolId { get; set; }
    public string PoolApiKey { get; set; }
    public string OrchestratorApiBaseUrl { get; set; }
}
