using System;
using System.Collections.Generic;
using System.Linq;

namespace Misadex.IntegrationHub.Models.ArmImplementation;

/// <summary>
/// Helper class for crontab execution 
/// </summary>
public class CronScheduler
{
    /// <summary>
    /// Get the execution time (in local time)
    /// </summary>
    public DateTime? NextRun { get; private set; }

    /// <summary>
    /// Calculate the execution time (in local time) for the next run
    /// </summary>
    /// <param name="crontabList"></param>
    public void CalculateNextRun(string crontabList)
    {
        // The search starts at the next whole minute, so a schedule is never matched twice in the
        // same minute; e.g. at 10:15:40 the first candidate is 10:16:00.
        var now = DateTime.Now;
        var startTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0).AddMinutes(1);
        // Expressions are separated by ';' and the earliest next time among them wins. An empty
        // list, or no match within a year, leaves NextRun null.
        var crontabExpressionList = crontabList.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();

        var nextRuns = new List<DateTime>();
        foreach (var expression in crontabExpressionList)
        {
            var next = findNextRunTime(startTime, expression.Trim());
            if (next.HasValue)
                nextRuns.Add(next.Value);
        }

        if (nextRuns.Any())
            NextRun = nextRuns.Min(p => p);
        else
            NextRun = null;
    }

    /// <summary>
    /// Calculate next run time from a specific start time (useful for post-execution scheduling)
    /// </summary>
    /// <param name="crontabList">Crontab expressions</param>
    /// <param name="startTime">Start time to calculate from</param>
    /// <returns>Next run time</returns>
    public DateTime? CalculateNextRunFromSpecificTime(string crontabList, DateTime startTime)
    {
        // Round up to next minute and start searching from there
        var nextMinute = new DateTime(startTime.Year, startTime.Month, startTime.Day, startTime.Hour, startTime.Minute, 0).AddMinutes(1);
        // This also updates NextRun, not just the return value, so it affects CrontabArmBase's
        // loop when it shares the instance.
        var crontabExpressionList = crontabList.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();

        var nextRuns = new List<DateTime>();
        foreach (var expression in crontabExpressionList)
        {
            var next = findNextRunTime(nextMinute, expression.Trim());
            if (next.HasValue)
                nextRuns.Add(next.Value);
        }

        if (nextRuns.Any())
            NextRun = nextRuns.Min(p => p);
        else
            NextRun = null;

        return NextRun;
    }

    private DateTime? findNextRunTime(DateTime start, string cron)
    {
        // This scans minute by minute for up to one year, about 525,600 checks per expression. An
        // expression that can never match, e.g. "0 0 30 2 *", costs the full scan and yields null.
        for (var check = start; check < start.AddYears(1); check = check.AddMinutes(1))
        {
            if (isTimeMatch(check, cron))
                return check;
        }

        return null;
    }

    private bool isTimeMatch(DateTime dt, string cronExpression)
    {
        // Fields are split on single spaces, in the order minute, hour, day of month, month, day
        // of week. Extra spaces change the field count, so the expression never matches. All five
        // fields must match, including both day fields.
        var crontabParts = cronExpression.Split(' ');
        if (crontabParts.Length != 5)
            return false;

        var weekday = (int)dt.DayOfWeek; //crontab weekday staring from sunday (0)
        return checkPart(crontabParts[0], dt.Minute)
               && checkPart(crontabParts[1], dt.Hour)
               && checkPart(crontabParts[2], dt.Day, first: 1)
               && checkPart(crontabParts[3], dt.Month, first: 1)
               && checkPart(crontabParts[4], weekday, true);
    }

    /// <param name="first">The field's first value, from which a step counts.</param>
    private bool checkPart(string part, int value, bool isDayOfWeek = false, int first = 0)
    {
        if (part == "*")
            return true;

        if (isDayOfWeek)
        {
            // Sunday can be written as 0 or 7. In lists, ranges and steps Sunday is tried as both
            // values, so "5-7" covers Friday to Sunday.
            if (part == "0" || part == "7")
                return value == 0;
            
            if (part.Contains(',') || part.Contains('-') || part.Contains('/'))
                return syntaxMatch(part, value) || (value == 0 && syntaxMatch(part, 7));

            return syntaxMatch(part, value);
        }

        return syntaxMatch(part, value, first);
    }

    private bool syntaxMatch(string part, int value, int first = 0)
    {
        if (part.Contains(','))
            return part.Split(',').Any(p => syntaxMatch(p, value, first));
        if (part.StartsWith("*/"))
            return (value - first) % int.Parse(part[2..]) == 0;
        // Ranges are inclusive at both ends, e.g. "9-17" matches hours 9 through 17; a step counts
        // from the range's start, e.g. "9-17/4" matches hours 9, 13 and 17.
        if (part.Contains('-'))
        {
            var step = part.Split('/');
            var range = step[0].Split('-');
            var from = int.Parse(range[0]);
            return value >= from && value <= int.Parse(range[1]) && (step.Length == 1 || (value - from) % int.Parse(step[1]) == 0);
        }

        // An unparseable single value simply never matches instead of throwing.
        return int.TryParse(part, out var p) && p == value;
    }
}
