using System.Text.Json.Nodes;

namespace Misadex.IntegrationHub.Models.ExternalBus;

/// <summary>
/// A message an arm sends to the ork. Body of POST /message.
/// </summary>
public class PostMessageRequest
{
	public Guid Id { get; set; }
	public string Topic { get; set; } = string.Empty;
	public TopicType TopicType { get; set; }
	public string? PayloadType { get; set; }
	public JsonObject Payload { get; set; } = new();
	public string? RoutingKey { get; set; }
}

/// <summary>
/// The status an arm reports for a message it was handed. Body of PUT /message/{id}.
/// </summary>
public class PutMessageRequest
{
	public RecipientArmStatus NewStatus { get; set; }
	public List<LogMessage>? LogMessages { get; set; }
	public DateTime? RetryAfter { get; set; }
}
