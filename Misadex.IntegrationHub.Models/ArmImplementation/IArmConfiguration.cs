namespace Misadex.IntegrationHub.Models.ArmImplementation;

/// <summary>
/// Marks the runtime configuration of an arm, the one it fetches from the ork (GET /arm/config) as it starts.
/// </summary>
public interface IArmConfiguration
{
}
