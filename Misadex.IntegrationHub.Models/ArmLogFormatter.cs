using System;
using System.IO;
using System.Text.Json;
using Serilog.Events;
using Serilog.Formatting;

namespace Misadex.IntegrationHub.Models;

/// <summary>
/// Serilog <see cref="ITextFormatter"/> that serialises each <see cref="LogEvent"/> to a compact
/// single-line JSON string via <see cref="ArmLogMessage"/>.
/// The <see cref="LogEvent.Timestamp"/> is used for the timestamp field so that offline-buffered
/// logs retain their original creation time.
/// </summary>
public class ArmLogFormatter:ITextFormatter
{
    private string? _armId;

    /// <summary>
    /// With no arm id, each event's own "ArmId" property is used.
    /// </summary>
    public ArmLogFormatter() : this(null)
    {
    }

    public ArmLogFormatter(string? armId)
    {
        _armId = armId;
    }


    public void Format(LogEvent logEvent, TextWriter output)
    {
        var message = ToMessage(logEvent, _armId);
        output.Write(JsonSerializer.Serialize(message));
    }

    public static ArmLogMessage ToMessage(LogEvent logEvent, string? armId)
    {
        string? fallbackArmId = armId;
        // The constructor ArmId wins; the event's "ArmId" property is read only when it is null or
        // whitespace.
        if (string.IsNullOrWhiteSpace(armId))
        {
            if (logEvent.Properties.TryGetValue("ArmId", out var armIdProperty))
            {
                // Scalar string properties render quoted, so "\"arm-7\"" becomes arm-7.
                fallbackArmId = armIdProperty.ToString().Trim('"').Trim();
            }
        }

        // Only null becomes UnknownArmId; an empty id with no property passes through.
        var message = new ArmLogMessage(fallbackArmId ?? ArmLogMessage.UnknownArmId)
        {
           Timestamp = logEvent.Timestamp.UtcDateTime,
           Severity = mapSeverity(logEvent.Level)
        };

        // Missing SourceContext gives an empty string; quotes are trimmed, whitespace kept.
        message.SourceContext = logEvent.Properties.TryGetValue("SourceContext", out var propertyValue) ? propertyValue.ToString().Trim('"') : string.Empty;


        var exception = logEvent.Exception;
        // The exception's ToString, with stack trace, follows on a new line.
        message.Message = exception != null
            ? $"{logEvent.RenderMessage()}{Environment.NewLine}{exception}"
            : logEvent.RenderMessage();
        return message;
    }

    private static ActivitySeverity mapSeverity(LogEventLevel level)
    {
        // Verbose folds into Debug; unlisted levels become Information.
        return level switch
        {
            LogEventLevel.Verbose     => ActivitySeverity.Debug,
            LogEventLevel.Debug       => ActivitySeverity.Debug,
            LogEventLevel.Information => ActivitySeverity.Information,
            LogEventLevel.Warning     => ActivitySeverity.Warning,
            LogEventLevel.Error       => ActivitySeverity.Error,
            LogEventLevel.Fatal       => ActivitySeverity.Fatal,
            _                         => ActivitySeverity.Information,
        };
    }
}


/// <summary>
/// The on-wire shape of a log entry sent to the orchestrator.
/// </summary>
public class ArmLogMessage
{
    /// <summary>
    /// Sentinel value used as <see cref="ArmId"/> when no ArmId is available.
    /// </summary>
    public const string UnknownArmId = "??";

    public ArmLogMessage( string armId )
    {
        ArmId = armId;
    }

    public string SourceContext { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string ArmId { get; set; }

    private DateTime _timestamp = DateTime.UtcNow;

    public DateTime Timestamp
    {
        get => _timestamp;
        // Local or Unspecified values are relabelled, not converted: 09:00 local stays 09:00.
        set => _timestamp = value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }
    public ActivitySeverity Severity { get; set; }
}
