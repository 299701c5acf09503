using System.Text.Json.Nodes;

namespace Misadex.IntegrationHub.Models.OrkApi.Messages;

/// <summary>
/// The result of a lookup the ork made for a message (e.g. an address lookup), handed to the arm with it.
/// </summary>
public class LookupResponse
{
	public string LookupType { get; set; } = string.Empty;
	public string? Key { get; set; }
	public JsonObject? Result { get; set; }
}
