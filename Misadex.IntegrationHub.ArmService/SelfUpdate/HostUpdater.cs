using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Misadex.IntegrationHub.Models;
using Serilog;

namespace Misadex.IntegrationHub.ArmService.SelfUpdate;

/// <summary>
/// Takes the version the Orkestrator has released, when the running service is not that version.
/// </summary>
/// <remarks>
/// <para>
/// Taking a version is downloading the package, checking its size and SHA-256 against the release, unpacking it, checking that
/// the unpacked .exe says it is the released version, and then leaving it next to the others and writing the request file,
/// which is the last thing done. Once that file exists the launcher starts the version in it rather than this one, so a
/// process that dies anywhere earlier only wastes the download, and the next one starts again.
/// </para>
/// <para>
/// Any failure says how far it got: <see cref="HostUpdateState.Failed"/> when the version could not be taken, and
/// <see cref="HostUpdateState.Refused"/> when updates are locked on this machine.
/// </para>
/// </remarks>
public sealed class HostUpdater
{
    /// <summary>
    /// Two delays mean three attempts in all.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> DefaultRetryDelays = [TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2)];

    private readonly string _productName;
    private readonly string _routePrefix;
    private readonly HostFolders _folders;
    private readonly Version _running;
    private readonly HttpClient _client;
    private readonly Func<UpdateLockState> _readLock;
    private readonly IReadOnlyList<TimeSpan> _retryDelays;
    private readonly ILogger _log;

    public HostUpdater(string productName, string routePrefix, HostFolders folders, Version running, HttpClient client,
        Func<UpdateLockState> readLock, ILogger log, IReadOnlyList<TimeSpan>? retryDelays = null)
    {
        _productName = productName;
        _routePrefix = routePrefix;
        _folders = folders;
        _running = running;
        _client = client;
        _readLock = readLock;
        _log = log;
        _retryDelays = retryDelays ?? DefaultRetryDelays;
    }

    /// <summary>
    /// Answers at once when the released version is the running one, and fails once every attempt has failed.
    /// Otherwise takes it.
    /// </summary>
    public async Task<HostUpdateOutcome> PrepareAsync(CancellationToken ct)
    {
        // The target is kept across attempts, so the final message can name a version learnt by an
        // earlier attempt.
        Version? target = null;

        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await attemptAsync(v => target = v, ct);
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Cancellation propagates only when ct itself is cancelled. With the default
                // delays, attempt 3 is the first for which 3 > 2, so the outcome is Failed "in 3
                // attempts".
                if (attempt > _retryDelays.Count)
                    return outcome(HostUpdateState.Failed, target, $"Version {target?.ToString() ?? "released"} could not be taken in {attempt} attempts: {e.Message} {_running} runs on");

                _log.Warning("Attempt {Attempt} to take version {Version} failed, trying again in {Delay}: {Reason}",
                    attempt, target?.ToString() ?? "released", _retryDelays[attempt - 1], e.Message);
                await Task.Delay(_retryDelays[attempt - 1], ct);
            }
        }
    }

    /// <exception cref="HostUpdateException">The Orkestrator's answer or the package is not as released.</exception>
    /// <exception cref="HttpRequestException">The Orkestrator could not be reached, or did not answer.</exception>
    /// <exception cref="IOException">The package could not be written or unpacked.</exception>
    private async Task<HostUpdateOutcome> attemptAsync(Action<Version> learnt, CancellationToken ct)
    {
        // The lock is read on every attempt, so a lock set between retries turns the outcome into
        // Refused.
        var @lock = _readLock();
        if (@lock.IsLocked)
            return outcome(HostUpdateState.Refused, null, $"Updates are locked on this machine ({@lock.Reason}); {_running} runs on");

        using var releaseResponse = await _client.GetAsync(_routePrefix + "/host", ct);
        // A 404 is answered as Failed without an exception, so it is never retried.
        if (releaseResponse.StatusCode == HttpStatusCode.NotFound)
        {
            var why = await reason(releaseResponse, ct);
            return outcome(HostUpdateState.Failed, null, $"{why} {_running} runs on");
        }
        if (!releaseResponse.IsSuccessStatusCode)
        {
            var why = await reason(releaseResponse, ct);
            throw new HostUpdateException($"The Orkestrator answered {(int)releaseResponse.StatusCode} for the release: {why}");
        }

        var release = await releaseResponse.Content.ReadFromJsonAsync<GetHostReleaseResponse>(ct)
                      ?? throw new HostUpdateException("The Orkestrator answered no release");
        if (!Version.TryParse(release.Version, out var version))
            throw new HostUpdateException($"The Orkestrator released '{release.Version}', which is no version");
        learnt(version);

        if (version == _running)
            return outcome(HostUpdateState.NothingToDo, version, $"Runs the released version {version} already");

        // Both paths are deleted in the finally block whatever happens. After the move, the
        // unpacked folder no longer exists, so that delete does nothing.
        var zip = Path.Combine(_folders.StagingDir, $"{_productName}-{version}.zip");
        var unpacked = Path.Combine(_folders.StagingDir, version.ToString());
        Directory.CreateDirectory(_folders.StagingDir);
        try
        {
            await downloadAsync(version, release, zip, ct);

            // A folder left by an earlier attempt is cleared, because extracting over existing
            // files throws.
            if (Directory.Exists(unpacked)) Directory.Delete(unpacked, true);
            ZipFile.ExtractToDirectory(zip, unpacked);

            var unpackedVersion = HostFolders.ExeVersion(Path.Combine(unpacked, _productName + ".exe"), _productName);
            if (unpackedVersion != version)
                throw new HostUpdateException(unpackedVersion == null
                    ? $"The package of version {version} holds no {_productName}.exe that says it is {_productName}"
                    : $"The package of version {version} holds version {unpackedVersion}");

            var place = _folders.VersionDir(version);
            // An existing folder for the same version is replaced, because Directory.Move fails
            // when the destination exists.
            if (Directory.Exists(place)) Directory.Delete(place, true);
            Directory.CreateDirectory(_folders.VersionsDir);
            Directory.Move(unpacked, place);

            HostFolders.WriteVersion(_folders.RequestFile, version);
            return outcome(HostUpdateState.Switching, version, $"Switching from {_running} to {version}");
        }
        finally
        {
            tryDelete(zip);
            tryDelete(unpacked);
        }
    }

    private async Task downloadAsync(Version version, GetHostReleaseResponse release, string zip, CancellationToken ct)
    {
        // Reading only the headers first lets the body stream to disk instead of being buffered
        // whole in memory.
        using var response = await _client.GetAsync($"{_routePrefix}/host/package/{version}", HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
        {
            var why = await reason(response, ct);
            throw new HostUpdateException($"The Orkestrator answered {(int)response.StatusCode} for version {version}: {why}");
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long size = 0;

        await using var source = await response.Content.ReadAsStreamAsync(ct);
        // File.Create truncates a zip left by an earlier attempt.
        await using var target = File.Create(zip);

        var buffer = new byte[81920];
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            size += read;
            // The size is checked per chunk, so an oversized package stops the download at once
            // instead of being written in full.
            if (size > release.SizeBytes)
                throw new HostUpdateException($"The package of version {version} is larger than the {release.SizeBytes} bytes released");

            hash.AppendData(buffer, 0, read);
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
        }

        // A package shorter than released is rejected as well.
        if (size != release.SizeBytes)
            throw new HostUpdateException($"The package of version {version} is {size} bytes, not the {release.SizeBytes} released");
        // The comparison ignores case, so the release may give the hash in upper or lower hex.
        if (!string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new HostUpdateException($"The package of version {version} does not match its SHA-256");
    }

    private HostUpdateOutcome outcome(HostUpdateState state, Version? target, string message) =>
        new()
        {
            State = state,
            FromVersion = _running.ToString(),
            ToVersion = target?.ToString(),
            Message = message,
            At = DateTime.UtcNow,
        };

    /// <summary>
    /// The Orkestrator answers a reason as JSON text, and a bare status code when there is none.
    /// </summary>
    private static async Task<string> reason(HttpResponseMessage response, CancellationToken ct)
    {
        // Quotes are trimmed, so a JSON string body reads as plain text. An empty body falls back
        // to the reason phrase, then to the status name.
        var body = (await response.Content.ReadAsStringAsync(ct)).Trim().Trim('"');
        return body.Length > 0 ? body : response.ReasonPhrase ?? response.StatusCode.ToString();
    }

    /// <summary>
    /// A failed delete is only logged, so it cannot replace the attempt's outcome or exception.
    /// </summary>
    private void tryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception e)
        {
            _log.Warning("Could not delete {Path}: {Reason}", path, e.Message);
        }
    }
}

public sealed class HostUpdateException : Exception
{
    public HostUpdateException(string message)
        : base(message)
    {
    }
}
