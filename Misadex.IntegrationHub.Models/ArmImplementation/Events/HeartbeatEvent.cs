namespace Misadex.IntegrationHub.Models.ArmImplementation.Events;

/// <summary>
/// What an arm, an arm service or a pool tells the ork in each heartbeat (POST /arm/heartbeat, POST /polyarm/heartbeat).
/// </summary>
public class HeartbeatEvent
{
	public HeartbeatType Type { get; set; }

	/// <summary>The pool the sender runs in, if any.</summary>
	public string? ParentId { get; set; }

	public string Id { get; set; } = string.Empty;
	public string? Message { get; set; }
	public bool Stopped { get; set; }
	public DateTime Timestamp { get; set; }
	public long MessagesProcessed { get; set; }
	public long PoisonMessages { get; set; }
	public long MessagesSent { get; set; }
}
