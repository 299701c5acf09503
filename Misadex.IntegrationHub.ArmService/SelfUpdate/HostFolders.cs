using System.Reflection;
using System.Text.Json;

namespace Misadex.IntegrationHub.ArmService.SelfUpdate;

/// <summary>
/// Where the launcher and its host keep their state: the versions taken, and the files they tell each other by.
/// </summary>
public sealed class HostFolders(string stateDir)
{
	/// <summary>The state folder of one installed service, under the machine's common application data.</summary>
	public static HostFolders For(string productName, string id) =>
		new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Misadex.IntegrationHub", productName, id));

	public string StateDir { get; } = stateDir;

	/// <summary>Where a package is downloaded and unpacked.</summary>
	public string StagingDir => Path.Combine(StateDir, "staging");

	/// <summary>Where the versions taken are kept, one folder each.</summary>
	public string VersionsDir => Path.Combine(StateDir, "versions");

	public string VersionDir(Version version) => Path.Combine(VersionsDir, version.ToString());

	/// <summary>Written last by the host that took a version: the version the launcher is to start next.</summary>
	public string RequestFile => Path.Combine(StateDir, "switch-request");

	/// <summary>Written by the launcher: the version it starts, once that version reported healthy.</summary>
	public string CurrentFile => Path.Combine(StateDir, "current");

	/// <summary>Written by the host: its version, once it reported to the ork.</summary>
	public string HealthyFile => Path.Combine(StateDir, "healthy");

	/// <summary>Written by the launcher: how the last switch ended.</summary>
	public string OutcomeFile => Path.Combine(StateDir, "host-update.json");

	/// <summary>
	/// The version of the program at the path, read from its assembly (the .dll beside an apphost); null unless the
	/// assembly says it is the product.
	/// </summary>
	public static Version? ExeVersion(string exe, string productName)
	{
		var assembly = exe.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? exe
			: (exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe[..^4] : exe) + ".dll";
		try
		{
			var name = AssemblyName.GetAssemblyName(assembly);
			return name.Name == productName ? name.Version : null;
		}
		catch (Exception e) when (e is IOException or BadImageFormatException or ArgumentException)
		{
			return null;
		}
	}

	public static void WriteVersion(string file, Version version)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(file)!);
		File.WriteAllText(file, version.ToString());
	}

	/// <summary>Null when the file is missing or holds no version.</summary>
	public static Version? ReadVersion(string file) =>
		File.Exists(file) && Version.TryParse(File.ReadAllText(file).Trim(), out var version) ? version : null;

	public void WriteOutcome(HostUpdateOutcome outcome)
	{
		Directory.CreateDirectory(StateDir);
		File.WriteAllText(OutcomeFile, JsonSerializer.Serialize(outcome));
	}

	public HostUpdateOutcome? ReadOutcome() =>
		File.Exists(OutcomeFile) ? JsonSerializer.Deserialize<HostUpdateOutcome>(File.ReadAllText(OutcomeFile)) : null;
}
