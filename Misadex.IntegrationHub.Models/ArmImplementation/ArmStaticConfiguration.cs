using System;
using System.Net.Http;
using System.Threading;
using CodeGen.Utilities;
using CodeGen.Utilities.Attributes;

namespace Misadex.IntegrationHub.Models.ArmImplementation;

/// <summary>
/// ARM static configuration settings, usually declared as environment variables specific for the ARM container
/// </summary>
[DtoToTypescript(true)]
public class ArmStaticConfiguration
{
    /// <summary>
    /// Load configuration from environment variables
    /// </summary>
    /// <exception cref="ArgumentException">Throws if a mandatory environment variable is missing</exception>
    public void LoadFromEnvironmentVariables()
    {
        // POLYARMID, MONITOR_URL, MONITOR_SYSTEM_NAME and HEARTBEAT_INTERVAL_MINUTES may be unset
        // and stay null. ARMID, APIKEY and ORCHESTRATOR_API_BASE_URL throw ArgumentException when
        // unset.
        ParentPolyArmId = tryGetSetting("POLYARMID", false);
        ArmId = tryGetSetting("ARMID")!;
        ApiKey = tryGetSetting("APIKEY")!;
        OrchestratorApiBaseUrl = tryGetSetting("ORCHESTRATOR_API_BASE_URL")!;
        MonitorUrl = tryGetSetting("MONITOR_URL", false);
        MonitorSystemName = tryGetSetting("MONITOR_SYSTEM_NAME", false);

        // A missing or non-integer value keeps the one-minute default. There is no range check, so
        // e.g. "5" gives 00:05:00 and "0" gives TimeSpan.Zero.
        var heartbeatMinutes = tryGetSetting("HEARTBEAT_INTERVAL_MINUTES", false);
        if (int.TryParse(heartbeatMinutes, out var minutes))
            HeartbeatInterval = TimeSpan.FromMinutes(minutes);
    }

    /// <summary>
    /// Only process-level variables are read. Only an unset variable (null) counts as missing; a
    /// set but empty value is returned as is.
    /// </summary>
    private static string? tryGetSetting(string key, bool required = true)
    {
        var value = Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.Process);
        if (required && value == null)
            throw new ArgumentException("Missing " + key + " environment variable");

        return value;
    }


    //Constructor
    /// <summary>
    /// Do not overwrite this unless you want to do a full reload when the static configuration changes (e.g. new ARM ID)
    /// </summary>
    public ArmStaticConfiguration()
    {
    }

    /// <summary>
    /// The ID of the "parent" ARM, e.g. "cheqd" or "moip"
    /// </summary>
    public string ParentPolyArmId { get; set; }
    
    /// <summary>
    /// The ID/instance name of the ARM
    /// </summary>
    public string ArmId { get; set; } = null!;

    /// <summary>
    /// The API key for the ARM to authenticate (and validate) requests to the ORK
    /// </summary>
    public string ApiKey { get; set; }  = null!;

    /// <summary>
    /// The base URL of the ORK API
    /// </summary>
    public string OrchestratorApiBaseUrl { get; set; } = null!;

    /// <summary>
    /// The URL of the monitor service for heartbeat and log events
    /// </summary>
    public string? MonitorUrl { get; set; }

    /// <summary>
    /// The system name registered with the monitor
    /// </summary>
    public string? MonitorSystemName { get; set; }
    
    /// <summary>
    /// The interval in minutes that the ARM should send heartbeats to the monitor. Defaults to 1 minutes.
    /// </summary>
    public TimeSpan? HeartbeatInterval { get; set; } = TimeSpan.FromMinutes(1);
    
    /// <summary>
    /// Optional HTTP handler for the ARM's ORK API transports (settings fetch, heartbeat).
    /// When set, replaces the default HttpClient handler — the IntegrationTestKit uses this
    /// to point every ARM-to-ORK call at its in-memory WebApplicationFactory.
    /// </summary>
    [DtoNotConfigurable]
    public HttpMessageHandler? OrkTransport { get; set; }

    /// <summary>
    /// Create an <see cref="OrkApiClient"/> from this configuration. Honours
    /// <see cref="OrkTransport"/> when set.
    /// </summary>
    [DtoNotConfigurable]
    public OrkApiClient CreateApiClient(CancellationToken ct) =>
        OrkTransport is null
              ? new OrkApiClient(ArmId, ApiKey, OrchestratorApiBaseUrl, ct)
              : new OrkApiClient(ArmId, ApiKey, OrchestratorApiBaseUrl, OrkApiClientRetryPolicy.Default, OrkTransport, ct);

    /// <summary>
    /// Create an <see cref="ArmHeartbeatTracker"/> from this configuration. Honours
    /// <see cref="OrkTransport"/> when set.
    /// </summary>
    [DtoNotConfigurable]
    public ArmHeartbeatTracker CreateHeartbeatTracker(CancellationToken ct) =>
        OrkTransport is null
              ? new ArmHeartbeatTracker(ParentPolyArmId, ArmId, ApiKey, OrchestratorApiBaseUrl, ct, HeartbeatInterval)
              : new ArmHeartbeatTracker(ParentPolyArmId, ArmId, ApiKey, OrchestratorApiBaseUrl, OrkTransport, ct, HeartbeatInterval);
}
