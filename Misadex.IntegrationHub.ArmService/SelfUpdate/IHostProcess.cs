namespace Misadex.IntegrationHub.ArmService.SelfUpdate;

/// <summary>
/// The service process, started by the launcher.
/// </summary>
public interface IHostProcess : IDisposable
{
    int Id { get; }

    /// <summary>Completes with the exit code once the service exits.</summary>
    Task<int> Exited { get; }

    /// <summary>Sends one command to the service's standard input. False when it cannot be sent.</summary>
    bool TrySend(string line);

    /// <summary>For when sending <c>STOP</c> fails and the service has to go.</summary>
    void Kill();
}

/// <summary>
/// Each call starts a new process, and the caller owns and disposes the IHostProcess it returns.
/// </summary>
public interface IHostProcessStarter
{
    /// <summary>Starts the service at the given executable with the given arguments.</summary>
    IHostProcess Start(string exe, IReadOnlyList<string> arguments);
}
