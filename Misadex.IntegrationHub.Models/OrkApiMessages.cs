using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Misadex.IntegrationHub.Models.OrkApi.Messages;

namespace Misadex.IntegrationHub.Models;

/// <summary>
/// A log entry attached to a message when its status is reported (PUT /message/{id}).
/// </summary>
public class LogMessage
{
	public ActivitySeverity Severity { get; set; }
	public string Message { get; set; } = string.Empty;
	public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// The next message for the arm. Answer of GET /message.
/// </summary>
public class GetNextMessageResponse
{
	public Guid MessageId { get; set; }
	public string Topic { get; set; } = string.Empty;
	public TopicType TopicType { get; set; }
	public string? PayloadType { get; set; }
	public JsonObject Payload { get; set; } = new();
	public List<LookupResponse> Lookups { get; set; } = [];
	public string? RoutingKey { get; set; }
}

/// <summary>
/// What the ork knows of a stored file. Answer of GET /files/{bucket}/metadata[/{file}].
/// </summary>
public class GetFileMetadataResponse
{
	public string BucketName { get; set; } = string.Empty;
	public string FileName { get; set; } = string.Empty;
	public string? OriginalFileName { get; set; }
	public string ContentType { get; set; } = string.Empty;
	public long SizeBytes { get; set; }
	public DateTime CreatedAt { get; set; }
}

/// <summary>
/// A command the ork sends an arm or a pool over its command stream (GET /arm/command, GET /polyarm/command).
/// </summary>
/// <remarks>
/// The stream is read with the serializer's default options, so the names are fixed here to the web defaults of the rest
/// of the contract.
/// </remarks>
public class GetArmCommand
{
	[JsonPropertyName("id")]
	public string Id { get; set; } = string.Empty;

	[JsonPropertyName("command")]
	public CommandType Command { get; set; }
}
