using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace Misadex.IntegrationHub.Models.ArmImplementation;

/// <summary>
/// Notification in-band with ARM logs.
/// </summary>
/// <param name="Message">Human-readable notification content.</param>
/// <param name="Category">Optional monitor-defined classification for routing/display.</param>
/// <param name="Priority">Optional monitor-defined severity (0=info, 1=warn, 2=alert).</param>
public record ArmMonitorNotification(
    string Message,
    string? Category = null,
    int? Priority = null
)
{
    /// <summary>
    /// TryParse matches this prefix ordinally and case-sensitively, and ToLine writes it, so
    /// changing it stops lines that use the old prefix from being recognised.
    /// </summary>
    public const string Preamble = "[MONITOR-NOTIFY] ";

    /// <summary>
    /// Emit a notification on stdout in-band with ARM logs for the orchestrator to
    /// detect and forward to the configured monitor. No ARM-level dependency on a SystemId —
    /// the orchestrator picks that up from its own MONITOR_SYSTEM_NAME config.
    /// </summary>
    /// <param name="message">Human-readable notification content.</param>
    /// <param name="category">Optional monitor-defined classification for routing/display.</param>
    /// <param name="priority">Optional monitor-defined severity (0=info, 1=warn, 2=alert).</param>
    public static void Send(string message, string? category = null, int? priority = null) =>
        Console.Out.WriteLine(new ArmMonitorNotification(message, category, priority).ToLine());

    /// <summary>
    /// Serialize this notification as a single line ready for stdout.
    /// </summary>
    public string ToLine() => Preamble + JsonSerializer.Serialize(this);

    /// <summary>
    /// Try to parse a stdout line as a notification. Returns false if the line doesn't
    /// carry the preamble or doesn't form a valid notification.
    /// </summary>
    /// <param name="line">The line to parse.</param>
    /// <param name="notification">The parsed notification, or null.</param>
    public static bool TryParse(string line, [NotNullWhen(true)] out ArmMonitorNotification? notification)
    {
        notification = null;
        if (line == null || !line.StartsWith(Preamble, StringComparison.Ordinal)) return false;

        try
        {
            // Only the text after the prefix is parsed. Malformed JSON is caught below and
            // reported as false rather than thrown.
            notification = JsonSerializer.Deserialize<ArmMonitorNotification>(line.AsSpan(Preamble.Length));
        }
        catch (JsonException)
        {
            return false;
        }

        // This rejects a literal JSON null, which deserializes to null, and a blank Message. A
        // true result therefore always carries a non-blank Message.
        if (string.IsNullOrWhiteSpace(notification?.Message))
        {
            notification = null;
            return false;
        }

        return true;
    }
}
