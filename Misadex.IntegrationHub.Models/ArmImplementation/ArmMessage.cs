using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using CodeGen.Utilities;
using CodeGen.Utilities.Attributes;
using Misadex.IntegrationHub.Models.OrkApi.Messages;

namespace Misadex.IntegrationHub.Models.ArmImplementation;

/// <summary>
/// Processing messages result in one or more tasks on the recipient ARM
/// </summary>
/// <param name="MessageId">The ID of the message</param>
/// <param name="Topic">The topic the message was published under</param>
/// <param name="TopicType">The type of topic</param>
/// <param name="PayloadType">The type of the message payload</param>
/// <param name="Payload">The content of the message</param>
/// <param name="Lookups">Any message lookups attached to this message (e.g. address or MOSIP IDA lookups)</param>
[DtoToJson]
public sealed record ArmMessage(
    Guid MessageId,
    string Topic,
    TopicType TopicType,
    string PayloadType,
    JsonObject Payload,
    IReadOnlyList<LookupResponse> Lookups
)
{
    /// <summary>
    /// Optional routing key of the message
    /// </summary>
    public string? RoutingKey { get; init; }

    /// <summary>
    /// Deserialize the Payload field into a known class
    /// </summary>
    public T PayloadAs<T>() => JsonSerializer.Deserialize<T>(Payload.ToJsonString())!;
}
