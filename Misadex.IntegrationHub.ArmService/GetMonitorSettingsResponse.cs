namespace Misadex.IntegrationHub.ArmService;

/// <summary>
/// How to reach the Monitor. Answer of GET /arm/monitor and GET /polyarm/monitor.
/// </summary>
public class GetMonitorSettingsResponse
{
	public bool Enabled { get; set; }
	public string? Url { get; set; }
	public string? ApplicationName { get; set; }
	public string? ClientKey { get; set; }
}
