namespace Misadex.IntegrationHub.ArmService.SelfUpdate;

/// <summary>
/// What the launcher and the hosted service are to agree on, in what form they are started and how they switch versions.
/// </summary>
public static class LauncherContract
{
    /// <summary>First argument of the command the launcher starts the service with.</summary>
    public const string HostSwitch = "--host";
    /// <summary>Folder holding the service, and everything else next to it.</summary>
    public const string InstallDirSwitch = "--install-dir";
    /// <summary>Folder the host keeps its state in.</summary>
    public const string StateDirSwitch = "--state-dir";

    /// <summary>
    /// Exit code meaning the service asks to be started again on the new version.
    /// </summary>
    public const int SwitchExitCode = 3;

    /// <summary>What the host is told on standard input to end for good.</summary>
    public const string StopLine = "STOP";
    /// <summary>What the host is told on standard input to reload.</summary>
    public const string ReloadLine = "RELOAD";

    /// <summary>How long the service has after it starts to report itself healthy.</summary>
    public static readonly TimeSpan HealthyTimeout = TimeSpan.FromSeconds(90);
}
