/*
 * Lifecycle contract for an arm: start it with static configuration, stop it, reload it, report
 * its stats, supply a debug configuration and raise unhandled exceptions.
 */
using Serilog;

namespace Misadex.IntegrationHub.Models.ArmImplementation;

public interface IArm
{
    Task Start(ArmStaticConfiguration config);
    Task Stop();
    Task Reload();
    Task<string> ReportStats();
    event UnhandledExceptionEventHandler UnhandledException;

    ArmStaticConfiguration GetDebugConfiguration();
}
