namespace Misadex.IntegrationHub.ArmService.SelfUpdate;

/// <summary>
/// What the launcher has the service started with.
/// </summary>
/// <remarks>
/// <para>
/// The launcher starts the service with <c>--host --install-dir &lt;folder&gt; --state-dir &lt;folder&gt;</c>. Without
/// <c>--install-dir</c> the folder of the running executable is taken.
/// </para>
/// </remarks>
public sealed record HostArguments(string InstallDir, string? StateDir, bool Verbose, bool DumpEnv)
{
    /// <summary>
    /// Reads <c>--host</c> and everything the launcher passes with it.
    /// </summary>
    /// <returns><c>null</c> unless the first argument is <c>--host</c>.</returns>
    public static HostArguments? TryParse(string[] args)
    {
        bool isSwitch(string arg, string name) => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase);

        // --host is recognised only as the first argument. Anywhere else the result is null.
        if (args.Length == 0 || !string.Equals(args[0], LauncherContract.HostSwitch, StringComparison.OrdinalIgnoreCase))
            return null;

        string? installDir = null;
        string? stateDir = null;
        var verbose = false;
        var dumpEnv = false;

        for (var i = 1; i < args.Length; i++)
        {
            var arg = args[i];
            // Switches compare case-insensitively. A path switch with no value after it is
            // ignored, a repeated switch keeps the last value, and unknown arguments are skipped.
            if (isSwitch(arg, LauncherContract.InstallDirSwitch) && i + 1 < args.Length) installDir = args[++i];
            else if (isSwitch(arg, LauncherContract.StateDirSwitch) && i + 1 < args.Length) stateDir = args[++i];
            else if (isSwitch(arg, "--verbose")) verbose = true;
            else if (isSwitch(arg, "--dumpEnv")) dumpEnv = true;
        }

        // A blank state folder counts as not given. Without --install-dir, the running
        // executable's folder is used, or the current directory when the process path is unknown.
        return new HostArguments(
            installDir ?? Path.GetDirectoryName(Environment.ProcessPath) ?? Environment.CurrentDirectory,
            string.IsNullOrWhiteSpace(stateDir) ? null : stateDir,
            verbose,
            dumpEnv);
    }
}
