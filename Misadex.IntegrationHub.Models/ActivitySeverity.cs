/*
 * Log entry severities, ordered from Debug to Fatal and written to JSON by name.
 */
using System.Text.Json.Serialization;

namespace Misadex.IntegrationHub.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ActivitySeverity
{
    Debug,
    Information,
    Warning,
    Error,
    Fatal
}
