/*
 * Per-arm settings fetched on each Start. The polling interval falls back to 20 seconds when it is
 * zero or negative, so 0 gives 20 and 45 gives 45. The outgoing topic is also held here.
 */
namespace Misadex.IntegrationHub.Models.ArmImplementation;

public class MessageHandlerBaseConfig : IArmConfiguration
{
    public const int DefaultPollingIntervalSeconds = 20;

    public int PollingIntervalSeconds { get; set; }

    public int EffectivePollingIntervalSeconds
    {
        get
        {
            if (PollingIntervalSeconds <= 0)
            {
                return DefaultPollingIntervalSeconds;
            }

            return PollingIntervalSeconds;
        }
    }

    public string? MessageToOrkTopic { get; set; }
}
