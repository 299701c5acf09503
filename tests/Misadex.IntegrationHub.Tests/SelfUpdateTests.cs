/*
 * Tests the self-update path of the arm service. HostUpdater asks the ork for the released host
 * version and refuses before any request when the update lock is set. It checks the package's size
 * and SHA-256, unpacks it into a version folder and writes a request file. HostLauncher starts
 * hosts through an IHostProcessStarter and switches to a requested version when the host exits
 * with the switch code. It keeps that version once its healthy file is written, rolls back
 * otherwise, and sends RELOAD and STOP lines. FakeStarter and FakeHost let the launcher run
 * without real processes.
 */
using System.Net;
using System.Net.Http.Json;
using Misadex.IntegrationHub.ArmService.SelfUpdate;
using Misadex.IntegrationHub.Models;
using Serilog;

namespace Misadex.IntegrationHub.Tests;

public class SelfUpdateTests
{
	/// <summary>
	/// Lock reader that never holds an update back.
	/// </summary>
	private static readonly Func<UpdateLockState> unlocked = () => UpdateLockState.Unlocked;

	/// <summary>
	/// Each call makes fresh temporary folders, so request, current, healthy and outcome files
	/// never carry over between tests.
	/// </summary>
	private static HostFolders folders() => new(Directory.CreateTempSubdirectory("host-state-").FullName);

	private static HttpClient ork() => HostSelfUpdate.CreateClient(OrkStandIn.Instance.BaseUrl, "service-arm", "k11");

	/// <summary>
	/// The updater runs as ExampleArm 0.9, below the version the ork releases in the first test.
	/// </summary>
	private static HostUpdater updater(HostFolders folders, HttpClient client, Func<UpdateLockState>? readLock = null) =>
		new("ExampleArm", "/arm", folders, new Version(0, 9), client, readLock ?? unlocked, Log.Logger, []);

	/// <summary>The released version is downloaded, checked, unpacked and requested for the launcher.</summary>
	[Fact]
	public async Task ReleasedVersionIsTakenAndRequested()
	{
		var state = folders();
		using var client = ork();
		var outcome = await updater(state, client).PrepareAsync(CancellationToken.None);

		// Switching means the package was unpacked and the request file written, leaving the
		// switch itself to the launcher.
		Assert.Equal(HostUpdateState.Switching, outcome.State);
		Assert.Equal(new Version(1, 0, 0, 0), HostFolders.ReadVersion(state.RequestFile));
		Assert.True(File.Exists(Path.Combine(state.VersionDir(new Version(1, 0, 0, 0)), "ExampleArm.dll")));
		// Staging must be left empty once the package is unpacked.
		Assert.Empty(Directory.GetFileSystemEntries(state.StagingDir));

		// An updater already running the released version finds nothing to do.
		var running = new HostUpdater("ExampleArm", "/arm", state, new Version(1, 0, 0, 0), client, unlocked, Log.Logger, []);
		Assert.Equal(HostUpdateState.NothingToDo, (await running.PrepareAsync(CancellationToken.None)).State);
	}

	/// <summary>Answers the release, then a package of the given bytes.</summary>
	private sealed class Release(GetHostReleaseResponse release, byte[] package) : HttpMessageHandler
	{
		public int Calls;

		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
		{
			Calls++;
			// Requests whose path ends in /host get the release description; every other request
			// gets the package bytes.
			HttpContent content = request.RequestUri!.AbsolutePath.EndsWith("/host") ? JsonContent.Create(release) : new ByteArrayContent(package);
			return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
		}
	}

	[Fact]
	public async Task LockedMachineAndPackagesNotAsReleasedAreRefused()
	{
		var package = "not the package"u8.ToArray();
		// The hash is taken from the very bytes served, in lower-case hex, so only the size or
		// hash passed to take decides each case.
		var sha = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(package));
		var release = new Release(new GetHostReleaseResponse { Version = "2.0", SizeBytes = package.Length, Sha256 = sha }, package);
		// A set lock is refused with the lock's reason in the message, and the call count of zero
		// shows nothing was fetched.
		var locked = await updater(folders(), new HttpClient(release) { BaseAddress = new Uri("http://127.0.0.1:1") }, () => new UpdateLockState(true, "frozen"))
			.PrepareAsync(CancellationToken.None);
		Assert.Equal(HostUpdateState.Refused, locked.State);
		Assert.Contains("frozen", locked.Message);
		Assert.Equal(0, release.Calls);

		async Task<HostUpdateOutcome> take(long size, string hash) =>
			await updater(folders(), new HttpClient(new Release(new GetHostReleaseResponse { Version = "2.0", SizeBytes = size, Sha256 = hash }, package))
				{ BaseAddress = new Uri("http://127.0.0.1:1") }).PrepareAsync(CancellationToken.None);

		// Declared one byte short, the download is found larger than expected. Declared one byte
		// long, the message reports the actual length.
		var shorter = await take(package.Length - 1, sha);
		Assert.Equal(HostUpdateState.Failed, shorter.State);
		Assert.Contains("larger than", shorter.Message);
		var longer = await take(package.Length + 1, sha);
		Assert.Equal(HostUpdateState.Failed, longer.State);
		Assert.Contains($"is {package.Length} bytes", longer.Message);
		// The right size with a wrong hash fails the SHA-256 check.
		var tampered = await take(package.Length, new string('0', 64));
		Assert.Contains("SHA-256", tampered.Message);
		// The right size and hash, in upper case, but no package.
		Assert.Equal(HostUpdateState.Failed, (await take(package.Length, sha.ToUpperInvariant())).State);
	}

	/// <summary>A host the test plays: it exits with the code it is given.</summary>
	private sealed class FakeHost(string exe) : IHostProcess
	{
		/// <summary>
		/// Completed once by Exit; later calls of Exit or Kill change nothing, since TrySetResult
		/// ignores them.
		/// </summary>
		private readonly TaskCompletionSource<int> _exited = new();
		public string Exe { get; } = exe;
		public List<string> Sent { get; } = [];
		public int Id => 1;
		public Task<int> Exited => _exited.Task;

		public bool TrySend(string line)
		{
			Sent.Add(line);
			// A STOP line makes this host exit at once with code 0.
			if (line == LauncherContract.StopLine)
				Exit(0);
			return true;
		}

		public void Exit(int code) => _exited.TrySetResult(code);
		/// <summary>
		/// A killed host reads as exit code -1.
		/// </summary>
		public void Kill() => Exit(-1);
		public void Dispose() { }
	}

	private sealed class FakeStarter(Action<FakeHost>? onStart = null) : IHostProcessStarter
	{
		public List<FakeHost> Started { get; } = [];

		public IHostProcess Start(string exe, IReadOnlyList<string> arguments)
		{
			var host = new FakeHost(exe);
			// nth reads the list while the launcher may still be starting hosts, so both sides
			// lock it.
			lock (Started)
				Started.Add(host);
			// onStart runs before the launcher gets the host back, so any healthy file it writes
			// is in place from the start.
			onStart?.Invoke(host);
			return host;
		}
	}

	/// <summary>
	/// Short delays keep the test quick: a failed host is restarted after 100 ms, and a new version
	/// has half a second to report healthy.
	/// </summary>
	private static HostLauncher launcher(HostFolders state, FakeStarter starter) => new(new LauncherOptions
	{
		ProductName = "Product",
		InstalledExe = "/installed/Product",
		Folders = state,
		RestartDelay = TimeSpan.FromMilliseconds(100),
		StopTimeout = TimeSpan.FromSeconds(5),
		HealthyTimeout = TimeSpan.FromMilliseconds(500)
	}, starter, Log.Logger);

	/// <summary>
	/// Waits until at least n hosts have been started, then returns the nth, counting from one.
	/// </summary>
	private static async Task<FakeHost> nth(FakeStarter starter, int n)
	{
		await OrkStandIn.Until(() => Task.FromResult(starter.Started.Count >= n), 10);
		lock (starter.Started)
			return starter.Started[n - 1];
	}

	/// <summary>
	/// The launcher starts the host again when it fails, passes RELOAD on, switches to the version the host
	/// took and keeps it when it reports healthy, goes back when it does not, and stops the host with STOP.
	/// </summary>
	[Fact]
	public async Task LauncherSwitchesVersionsAndRollsBackAnUnhealthyOne()
	{
		var state = folders();
		var version = new Version(2, 0);
		// Only a host started from the 2.0 folder writes the healthy file, so the switched version
		// is seen as healthy.
		var starter = new FakeStarter(host =>
		{
			if (host.Exe.Contains("2.0"))
				HostFolders.WriteVersion(state.HealthyFile, version);
		});
		var healthy = launcher(state, starter);
		healthy.Start();
		(await nth(starter, 1)).Exit(1);
		var second = await nth(starter, 2);
		healthy.Reload();
		// RELOAD reaches the running host as a single ReloadLine, and nothing else is sent to it.
		Assert.Equal([LauncherContract.ReloadLine], second.Sent);
		// With a version requested, the switch exit code must make the launcher start the third
		// host from versions/2.0.
		HostFolders.WriteVersion(state.RequestFile, version);
		(await nth(starter, 2)).Exit(LauncherContract.SwitchExitCode);
		Assert.EndsWith(Path.Combine("versions", "2.0", "Product"), (await nth(starter, 3)).Exe);
		// The outcome becomes Succeeded only once the healthy file appears; the current file then
		// names 2.0.
		await OrkStandIn.Until(() => Task.FromResult(state.ReadOutcome()?.State == HostUpdateState.Succeeded));
		Assert.Equal(version, HostFolders.ReadVersion(state.CurrentFile));
		healthy.Stop();
		Assert.Equal(LauncherContract.StopLine, (await nth(starter, 3)).Sent.Last());

		// Here the starter writes no healthy file, so the 2.0 host never reports healthy and the
		// launcher must go back to the installed executable.
		var unhealthyState = folders();
		var unhealthy = new FakeStarter();
		var rollingBack = launcher(unhealthyState, unhealthy);
		HostFolders.WriteVersion(unhealthyState.RequestFile, version);
		rollingBack.Start();
		Assert.Contains("2.0", (await nth(unhealthy, 1)).Exe);
		Assert.Equal("/installed/Product", (await nth(unhealthy, 2)).Exe);
		Assert.Equal(HostUpdateState.RolledBack, unhealthyState.ReadOutcome()!.State);
		// A rolled-back version is never recorded as current.
		Assert.Null(HostFolders.ReadVersion(unhealthyState.CurrentFile));
		rollingBack.Stop();
	}
}
