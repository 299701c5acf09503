/*
 * States a host update can report, written to and read from JSON by name.
 */
using System.Text.Json.Serialization;

namespace Misadex.IntegrationHub.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum HostUpdateState
{
    Switching,
    Succeeded,
    RolledBack,
    Refused,
    NothingToDo,
    Failed
}
