using Serilog;

namespace Misadex.IntegrationHub.ArmService.SelfUpdate;

/// <summary>
/// The console the launcher's host runs in.
/// </summary>
/// <remarks>
/// <para>
/// It lets the launcher switch versions: when the running service has the new version in place, <see cref="RequestSwitch"/>
/// ends the wait, the host is stopped, and <see cref="RunAsync"/> answers <see cref="LauncherContract.SwitchExitCode"/> to
/// be started again on the new version.
/// </para>
/// <para>
/// Ctrl+C, the end of standard input and STOP end the host for good, and RELOAD is told on. Anything else on the line is
/// logged and ignored.
/// </para>
/// </remarks>
public sealed class HostShell
{
    /// <summary>
    /// Continuations run asynchronously so that RequestSwitch and the Ctrl+C handler, which run on
    /// other threads, do not run this loop inline on their own thread.
    /// </summary>
    private readonly TaskCompletionSource _switch = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _interrupted = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Called when a new version has been taken from the Orkestrator and is in place.
    /// </summary>
    public void RequestSwitch() => _switch.TrySetResult();

    /// <summary>
    /// Starts the host, then waits on standard input until the host is to end or to switch versions.
    /// </summary>
    /// <returns>
    /// 0 when the host ends for good, <see cref="LauncherContract.SwitchExitCode"/> when it switches versions.
    /// </returns>
    public async Task<int> RunAsync(Func<Task> start, Func<Task> stop, Func<Task> reload, TextReader input, ILogger log)
    {
        // Cancelling the key press keeps the process alive, so Ctrl+C runs stop() like STOP does.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; _interrupted.TrySetResult(); };

        await start();

        // ReadLine blocks, so it runs on the pool and can be raced against a switch and Ctrl+C.
        var line = Task.Run(input.ReadLine);
        while (true)
        {
            var done = await Task.WhenAny(line, _switch.Task, _interrupted.Task);

            if (ReferenceEquals(done, _switch.Task))
            {
                // The new version is in place and this one must stop before the launcher starts it
                log.Information("Stopping for the launcher to start the new version");
                try { await stop(); } catch (Exception e) { log.Error(e, "Stopping failed; switching all the same"); }
                return LauncherContract.SwitchExitCode;
            }

            // A null command means the input ended or Ctrl+C was pressed, and both stop the host.
            var command = ReferenceEquals(done, line) ? (await line)?.Trim() : null;
            if (ReferenceEquals(done, _interrupted.Task) || command is null || string.Equals(command, LauncherContract.StopLine, StringComparison.OrdinalIgnoreCase))
            {
                log.Information(command is null && ReferenceEquals(done, line) ? "Standard input ended; stopping" : "Stopping");
                await stop();
                return 0;
            }

            if (string.Equals(command, LauncherContract.ReloadLine, StringComparison.OrdinalIgnoreCase))
            {
                try { await reload(); } catch (Exception e) { log.Error(e, "Reload failed"); }
            }
            else if (command.Length > 0)
                log.Warning("Ignoring '{Line}' on standard input", command);

            // A read starts only after the last one completed. The read still pending on a switch
            // or stop is never awaited.
            line = Task.Run(input.ReadLine);
        }
    }
}
