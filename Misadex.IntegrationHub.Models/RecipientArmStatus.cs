/*
 * Per-message outcome an arm reports. In the worker, only Success and Poison change heartbeat
 * counters.
 */
using System.Text.Json.Serialization;

namespace Misadex.IntegrationHub.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RecipientArmStatus
{
    Ready,
    Processing,
    Success,
    OnHold = 10,
    Retry = 50,
    Poison = 90
}
