using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Misadex.IntegrationHub.Models;

namespace Misadex.IntegrationHub.Tests;

/// <summary>
/// The Ork stand-in, started once for all tests on a free loopback port with the test data file.
/// </summary>
public sealed class OrkStandIn : IDisposable
{
	private static readonly Lazy<OrkStandIn> instance = new(() => new OrkStandIn());
	private readonly HttpClient _client;
	private readonly Process _process;

	public static OrkStandIn Instance => instance.Value;

	/// <summary>The folder of the solution.</summary>
	public static string Root { get; } = findRoot();

	/// <summary>Debug or Release, as the tests were built.</summary>
	public static string Configuration { get; } = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\')).Parent!.Name;

	public string BaseUrl { get; }
	public string DataFile { get; }

	/// <summary>A stand-in of its own, for a test that stops it.</summary>
	public OrkStandIn()
	{
		// Short waits between the retries of every client made in the tests.
		OrkApiClientRetryPolicy.Default = new OrkApiClientRetryPolicy(2, 0, 1);
		DataFile = Path.Combine(Path.GetTempPath(), $"ork-data-{Guid.NewGuid():N}.json");
		File.WriteAllText(DataFile, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ork-test-data.json"))
			.Replace("$EXAMPLE", Path.Combine(Root, "examples", "ExampleArm", "bin", Configuration, "net10.0").Replace("\\", "/")));
		var port = FreePort();
		BaseUrl = $"http://127.0.0.1:{port}";
		var process = _process = Process.Start(new ProcessStartInfo("dotnet")
		{
			ArgumentList = { Path.Combine(Root, "stubs", "Ork", "bin", Configuration, "net10.0", "Ork.dll"), "--data", DataFile, "--port", port.ToString() },
			RedirectStandardOutput = true,
			RedirectStandardError = true
		})!;
		AppDomain.CurrentDomain.ProcessExit += (_, _) => process.Kill(true);
		_client = new HttpClient { BaseAddress = new Uri(BaseUrl) };
		Until(async () =>
		{
			try { return (await _client.GetAsync("/stub/received")).IsSuccessStatusCode; }
			catch (HttpRequestException) { return false; }
		}, 30).GetAwaiter().GetResult();
	}

	public void Dispose() => _process.Kill(true);

	/// <summary>
	/// The service built in the project folder, copied to a folder of its own, with the given settings beside the common
	/// ones: its logs in that folder, this stand-in, short timeouts.
	/// </summary>
	public static string Install(string project, string settings)
	{
		var install = Directory.CreateTempSubdirectory("service-").FullName;
		foreach (var file in Directory.GetFiles(Path.Combine(Root, project, "bin", Configuration, "net10.0")))
			File.Copy(file, Path.Combine(install, Path.GetFileName(file)));
		File.WriteAllText(Path.Combine(install, "appsettings.json"), $$"""
			{ "LogBaseDir": "{{Path.Combine(install, "logs")}}", {{settings}},
			  "OrchestratorApiBaseUrl": "{{Instance.BaseUrl}}", "AssemblyExitTimeoutSeconds": 5, "SecondsBeforeRestarting": 1 }
			""");
		return install;
	}

	public static int FreePort()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	/// <summary>Changes the arms and pools in the stand-in's data file, which it reads again.</summary>
	public static void Change(Action<JsonObject> edit)
	{
		var file = Instance.DataFile;
		var data = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
		edit(data);
		File.WriteAllText(file + ".new", data.ToJsonString());
		File.Move(file + ".new", file, true);
	}

	/// <summary>What the stand-in was sent of one kind by one caller, the bodies in order.</summary>
	public async Task<List<JsonNode>> Received(string kind, string from)
	{
		var all = await _client.GetFromJsonAsync<JsonObject>("/stub/received");
		return (all?[kind] as JsonArray ?? []).Where(e => e!["from"]!.GetValue<string>() == from)
			.Select(e => e!["body"] ?? JsonValue.Create(e["about"]!.GetValue<string>())!).ToList();
	}

	/// <summary>The statuses reported for messages by one arm, by message id.</summary>
	public async Task<Dictionary<string, string>> Statuses(string armId)
	{
		var all = await _client.GetFromJsonAsync<JsonObject>("/stub/received");
		return (all?["statuses"] as JsonArray ?? []).Where(e => e!["from"]!.GetValue<string>() == armId)
			.ToDictionary(e => e!["about"]!.GetValue<string>(), e => e!["body"]!["newStatus"]!.GetValue<string>());
	}

	/// <summary>Queues a command for an arm or a pool; answers its id.</summary>
	public async Task<string> Command(string id, string command, string? commandId = null)
	{
		var response = await _client.PostAsJsonAsync($"/stub/command/{id}", new { command, id = commandId });
		return (await response.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<string>();
	}

	/// <summary>
	/// Posts a message as the given arm, for the arms that listen to its topic. The payload is written as arms write
	/// theirs, with the serializer's default names.
	/// </summary>
	public async Task<Guid> Post(string asArm, string key, string topic, string payloadType, object payload)
	{
		var id = Guid.NewGuid();
		using var request = new HttpRequestMessage(HttpMethod.Post, "/message")
		{
			Content = JsonContent.Create(new { id, topic, topicType = "Insert", payloadType, payload = JsonSerializer.SerializeToNode(payload) })
		};
		request.Headers.Add("X-API-Key", asArm + "||" + key);
		(await _client.SendAsync(request)).EnsureSuccessStatusCode();
		return id;
	}

	/// <summary>Asks until the answer is not null, for up to the given seconds.</summary>
	public static async Task<T> WaitFor<T>(Func<Task<T?>> ask, int seconds = 20) where T : class
	{
		var until = DateTime.UtcNow.AddSeconds(seconds);
		while (true)
		{
			var answer = await ask();
			if (answer != null)
				return answer;
			if (DateTime.UtcNow > until)
				throw new TimeoutException("Waited in vain");
			await Task.Delay(100);
		}
	}

	public static Task Until(Func<Task<bool>> condition, int seconds = 20) => WaitFor<object>(async () => await condition() ? true : null, seconds);

	private static string findRoot()
	{
		var dir = new DirectoryInfo(AppContext.BaseDirectory);
		while (!File.Exists(Path.Combine(dir.FullName, "Misadex.IntegrationHub.slnx")))
			dir = dir.Parent!;
		return dir.FullName;
	}
}
