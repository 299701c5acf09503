using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Misadex.IntegrationHub.Models.OrkApi.Messages;
using Serilog;

namespace Misadex.IntegrationHub.Models.ArmImplementation;


/// <summary>
/// These typed overloads always send with this ARM's own PayloadType, so callers pass only the
/// payload, topic type and optional routing key.
/// </summary>
public abstract class MessageHandlerArmBase<TConfig, TPayload, TMessageToOrk> : MessageHandlerArmBase<TConfig, TPayload>
    where TConfig : MessageHandlerBaseConfig
{
    protected Task SendMessageToOrk(TMessageToOrk payload, TopicType topicType)
    {
        return this.SendMessageToOrk<TMessageToOrk>(payload, PayloadType, topicType);
    }

    protected Task SendMessageToOrk(TMessageToOrk payload, TopicType topicType, string routingKey)
    {
        return this.SendMessageToOrk<TMessageToOrk>(payload, PayloadType, topicType, routingKey);
    }
}

public abstract class MessageHandlerArmBase<TConfig, TPayload> : MessageHandlerArmBase<TConfig>
    where TConfig : MessageHandlerBaseConfig
{
    /// <summary>
    /// The payload type handled by this ARM
    /// </summary>
    protected abstract string PayloadType { get; }

    /// <summary>
    /// Handle the incoming message
    /// </summary>
    /// <param name="payload">The payload</param>
    /// <param name="log">Message to be returned to the ORK log</param>
    /// <returns>The execution status</returns>
    protected abstract Task<RecipientArmStatus> HandleMessage(TPayload payload, List<LogMessage> log);

    /// <summary>
    /// Sealed so that a single-payload ARM advertises exactly one type, taken from PayloadType.
    /// </summary>
    protected sealed override IReadOnlyCollection<string> PayloadTypes => [PayloadType];

    /// <summary>
    /// The message currently being handled. Set for the duration of the HandleMessage
    /// call (with the typed payload) and cleared afterwards.
    /// </summary>
    protected ArmMessage? CurrentMessage { get; private set; }

    protected sealed override async Task<RecipientArmStatus> HandleMessage(ArmMessage message, List<LogMessage> log)
    {
        // A literal JSON null payload becomes null here and is returned as Poison. JSON that does
        // not fit TPayload throws JsonException out of this method instead.
        var payload = message.PayloadAs<TPayload>();
        if (payload == null)
        {
            log.Add(new LogMessage{Severity = ActivitySeverity.Error, Message = "Failed to deserialize payload into '" + typeof(TPayload).Name + "'"});
            Log.Error("Failed to deserialize payload into '" + typeof(TPayload).Name + "'");
            return RecipientArmStatus.Poison;
        }

        // CurrentMessage is a single field, meaningful only while one message is handled at a
        // time. The finally clears it even when the handler throws.
        CurrentMessage = message;
        try
        {
            return await HandleMessage(payload, log);
        }
        finally
        {
            CurrentMessage = null;
        }
    }
}
