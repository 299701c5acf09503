using CodeGen.Utilities.Attributes;

namespace Misadex.IntegrationHub.Models.ArmImplementation;

/// <summary>
/// Base configuration class for ARMs that use a crontab expression to specify execution times
/// </summary>
[DtoConfigOptions]
public class CrontabArmBaseConfig : IArmConfiguration
{
    /// <summary>
    /// The crontab expression that defines when the task starts
    /// </summary>
    /// <remarks>E.g. use crontab.guru to generate a crontab expression</remarks>
    [DtoAttributedConfigurable(ConfigName = "CrontabExpressions", Title = "Scheduling", WidgetType = WidgetType.Expression, Description = "A regular cron expression that defines the schedule for the job (e.g. every 5 minutes: '*/5 * * * *'). Use https://crontab.guru to experiment with generating valid cron expressions.")]
    public required string CrontabExpressions { get; set; }
}
