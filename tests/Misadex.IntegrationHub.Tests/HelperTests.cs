/*
 * Unit tests for the helpers that need no ork. They cover the monitor notification line written to
 * standard output and parsed back, unique storage names, single-entry zip packing, the log
 * formatter's choice of arm id and severity, and the cron scheduler's next-run search. Each test
 * calls the helper directly and compares its result with a fixed expectation.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Misadex.IntegrationHub.Models;
using Misadex.IntegrationHub.Models.ArmImplementation;
using Serilog.Events;
using Serilog.Parsing;

namespace Misadex.IntegrationHub.Tests;

public class HelperTests
{
	/// <summary>A notification sent on standard output is read back from its line.</summary>
	[Fact]
	public void NotificationIsSentAsALineThatParsesBack()
	{
		// Console.Out is process-wide, so it is always restored in the finally block. Other output
		// may be captured too, which is why the line is found by its preamble.
		var console = Console.Out;
		var captured = new StringWriter();
		Console.SetOut(captured);
		try
		{
			ArmMonitorNotification.Send("Disk full", "disk", 2);
		}
		finally
		{
			Console.SetOut(console);
		}

		var line = captured.ToString().Split(Environment.NewLine).First(l => l.StartsWith(ArmMonitorNotification.Preamble));
		Assert.True(ArmMonitorNotification.TryParse(line, out var notification));
		Assert.Equal(new ArmMonitorNotification("Disk full", "disk", 2), notification);
	}

	/// <summary>
	/// Each line must be refused with a null out value: no preamble, the preamble in the wrong
	/// case, malformed JSON, a JSON null, and a message of only spaces.
	/// </summary>
	[Theory]
	[InlineData("an ordinary log line")]
	[InlineData("[monitor-notify] {\"Message\":\"lower-case preamble\"}")]
	[InlineData("[MONITOR-NOTIFY] {not json")]
	[InlineData("[MONITOR-NOTIFY] null")]
	[InlineData("[MONITOR-NOTIFY] {\"Message\":\"  \"}")]
	public void BadNotificationLinesAreRefused(string line)
	{
		Assert.False(ArmMonitorNotification.TryParse(line, out var notification));
		Assert.Null(notification);
	}

	[Fact]
	public void UniqueStorageNameKeepsTheNameAndExtension()
	{
		var name = StorageNames.Unique("in/report.csv", new DateTime(2026, 1, 2, 3, 4, 5, 6));
		// Expected form: the file name without its folder, an underscore, eight digits and nine
		// digits joined by a hyphen for the time down to milliseconds, an underscore, eight
		// lower-case hex digits, then the original extension.
		Assert.Matches(new Regex("^report_20260102-030405006_[0-9a-f]{8}\\.csv$"), name);
		// The same name and the same time must still give a different result.
		Assert.NotEqual(name, StorageNames.Unique("in/report.csv", new DateTime(2026, 1, 2, 3, 4, 5, 6)));
	}

	[Fact]
	public async Task ZippedStreamUnzipsToItsContentAndAZipOfTwoIsRefused()
	{
		// Only the file name is kept in the entry, so the folder part is gone when the stream is
		// unzipped.
		var zip = await StreamCompression.ZipStream("dir/a.txt", new MemoryStream("content"u8.ToArray()));
		var (name, content) = await StreamCompression.UnzipStream(zip);
		Assert.Equal("a.txt", name);
		Assert.Equal("content", Encoding.UTF8.GetString(((MemoryStream)content).ToArray()));

		var two = new MemoryStream();
		// leaveOpen keeps the memory stream usable after the archive is disposed; disposing is
		// what writes the archive's central directory.
		using (var archive = new ZipArchive(two, ZipArchiveMode.Create, true))
		{
			archive.CreateEntry("a");
			archive.CreateEntry("b");
		}
		// Rewound so UnzipStream reads the archive from its start.
		two.Position = 0;
		await Assert.ThrowsAsync<InvalidOperationException>(() => StreamCompression.UnzipStream(two));
	}

	private static LogEvent logEvent(string? armId)
	{
		// The event either has no ArmId property or carries the given one. Its level is Verbose,
		// which the formatter must report as Debug.
		var properties = armId == null ? [] : new[] { new LogEventProperty("ArmId", new ScalarValue(armId)) };
		return new LogEvent(DateTimeOffset.UtcNow, LogEventLevel.Verbose, null, new MessageTemplateParser().Parse("Hello"), properties);
	}

	[Fact]
	public void FormatterTakesItsOwnArmIdThenTheEventsThenUnknown()
	{
		Assert.Equal("own", ArmLogFormatter.ToMessage(logEvent("event"), "own").ArmId);
		Assert.Equal("event", ArmLogFormatter.ToMessage(logEvent("event"), null).ArmId);
		Assert.Equal(ArmLogMessage.UnknownArmId, ArmLogFormatter.ToMessage(logEvent(null), null).ArmId);
		Assert.Equal(ActivitySeverity.Debug, ArmLogFormatter.ToMessage(logEvent(null), "own").Severity);

		var written = new StringWriter();
		// Format writes JSON in which the arm id appears under the Pascal-case name ArmId.
		new ArmLogFormatter().Format(logEvent("event"), written);
		Assert.Contains("\"ArmId\":\"event\"", written.ToString());
	}

	[Theory]
	// Weekdays 9 to 17 every quarter hour: Friday evening goes on to Monday morning.
	[InlineData("*/15 9-17 * * 1-5", "2026-12-11 17:50", "2026-12-14 09:00")]
	// Sunday written as 7, alone and in a range.
	[InlineData("0 0 * * 7", "2026-12-11 10:00", "2026-12-13 00:00")]
	[InlineData("0 12 * * 6-7", "2026-12-12 12:00", "2026-12-13 12:00")]
	// The earliest of a list of expressions.
	[InlineData("30 8 * * *; 0 6 * * *", "2026-12-11 07:00", "2026-12-11 08:30")]
	// Lists, and never the same minute again.
	[InlineData("5,10 * * * *", "2026-12-11 07:05", "2026-12-11 07:10")]
	// A range with a step counts from the range's start; a step in the months counts from January.
	[InlineData("5-59/20 * * * *", "2026-12-11 07:06", "2026-12-11 07:25")]
	[InlineData("0 0 1 */2 *", "2026-12-11 10:00", "2027-01-01 00:00")]
	public void CronFindsTheNextRun(string expressions, string from, string next)
	{
		// The list is separated by semicolons, and the result is the earliest match strictly after
		// the given time.
		Assert.Equal(DateTime.Parse(next), new CronScheduler().CalculateNextRunFromSpecificTime(expressions, DateTime.Parse(from)));
	}

	[Theory]
	[InlineData("* * * *")]
	[InlineData("0 0 30 2 *")]
	[InlineData("")]
	public void CronWithNoMatchHasNoNextRun(string expressions)
	{
		Assert.Null(new CronScheduler().CalculateNextRunFromSpecificTime(expressions, new DateTime(2026, 12, 11)));
	}
}
