/*
 * Kind of change or event a message carries. Codes start at 1, so the default zero value names no
 * member.
 */
using System.Text.Json.Serialization;

namespace Misadex.IntegrationHub.Models;

/// <summary>
/// https://learn.microsoft.com/en-us/azure/service-bus-messaging/service-bus-queues-topics-subscriptions
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TopicType
{
    Insert = 1,
    Update = 2,
    Delete = 3,
    TableScan = 4,
    Status = 10,
    Debug = 15
}
