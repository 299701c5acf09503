/*
 * Message states, written by name. New to Processed are 0 to 3, and the rest have explicit codes.
 */
using System.Text.Json.Serialization;

namespace Misadex.IntegrationHub.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MessageStatus
{
    New,
    Orchestrating,
    Ready,
    Processed,
    OnHold = 10,
    NoExpectations = 80,
    Poison = 90
}
