namespace Misadex.IntegrationHub.ArmService.SelfUpdate;

/// <summary>
/// Whether this machine is locked against installing and updating, and why.
/// </summary>
public sealed record UpdateLockState(bool IsLocked, string Reason)
{
    /// <summary>
    /// An unlocked state always has an empty reason.
    /// </summary>
    public static readonly UpdateLockState Unlocked = new(false, string.Empty);
}

/// <summary>
/// Reads the machine's lock: a file in the machine's common application data folder.
/// </summary>
/// <remarks>
/// <para>
/// The file exists or it does not, and when it does its content is the reason.
/// </para>
/// </remarks>
public static class UpdateLock
{
    public const string FileName = "update-lock";

    /// <summary>
    /// Longer reasons are cut short.
    /// </summary>
    private const int maxReasonLength = 200;

    /// <summary>Where the lock is.</summary>
    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Misadex.IntegrationHub", FileName);

    /// <summary>
    /// Only a missing file or folder unlocks. Any other error while checking counts as locked.
    /// </summary>
    public static UpdateLockState Read(string path)
    {
        try
        {
            // The attributes decide it, so the content is read only once it is certain there is a lock.
            File.GetAttributes(path);
        }
        catch (FileNotFoundException)
        {
            return UpdateLockState.Unlocked;
        }
        catch (DirectoryNotFoundException)
        {
            return UpdateLockState.Unlocked;
        }
        catch (Exception e)
        {
            // Taking a lock that cannot be checked as absent would unlock by accident, so it counts as locked.
            return new UpdateLockState(true, $"the lock file could not be checked ({e.GetType().Name})");
        }

        return new UpdateLockState(true, readReason(path));
    }

    private static string readReason(string path)
    {
        try
        {
            var reason = File.ReadAllText(path).Trim();
            // A 250-character reason becomes its first 200 characters plus "...", 203 in all.
            if (reason.Length > maxReasonLength) reason = reason[..maxReasonLength] + "...";
            // A lock file that is present but blank still locks.
            return reason.Length == 0 ? "no reason given" : reason;
        }
        catch (Exception e)
        {
            // Content that cannot be read still locks. The reason only says why it could not be
            // read.
            return $"the reason could not be read ({e.GetType().Name})";
        }
    }
}
