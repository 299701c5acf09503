/*
 * Command kinds with explicit numeric codes, written to JSON by name rather than by number.
 */
using System.Text.Json.Serialization;

namespace Misadex.IntegrationHub.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CommandType
{
    Unset = 0,
    Restart = 10,
    Reload = 15,
    ReportStats = 20,
    UpdateHost = 30,
    Custom = 99
}
