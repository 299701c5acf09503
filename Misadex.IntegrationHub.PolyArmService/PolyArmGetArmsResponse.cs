namespace Misadex.IntegrationHub.PolyArmService;

/// <summary>
/// One arm of the pool. Answer of GET /polyarm/arms, a list of them.
/// </summary>
public class PolyArmGetArmsResponse
{
	public string Id { get; set; } = string.Empty;
	public string ApiKey { get; set; } = string.Empty;
	public bool Enabled { get; set; }
}
