// Stand-in for the Ork, the orchestrator server, which is not part of this product. It serves the Ork contract
// (see README) from one JSON data file, read again whenever the file changes, keeps what it is sent in memory, and
// has two calls of its own: POST /stub/command/{id} queues a command, GET /stub/received lists what it was sent.
//
// Start, from the solution folder: dotnet stubs/Ork/bin/Debug/net10.0/Ork.dll --data stubs/Ork/ork-data.json --port 5080
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Misadex.IntegrationHub.Models;
using Misadex.IntegrationHub.Models.ExternalBus;

string option(string name, string fallback)
{
	var i = Array.IndexOf(args, name);
	return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var dataFile = Path.GetFullPath(option("--data", Path.Combine(AppContext.BaseDirectory, "ork-data.json")));
var port = int.Parse(option("--port", "5080"));
var data = new OrkData(dataFile);

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);

// Every call but the stand-in's own and the Monitor's carries a known id||key pair.
app.Use(async (context, next) =>
{
	data.ReloadIfChanged();
	var path = context.Request.Path.Value ?? "";
	if (!path.StartsWith("/stub/") && !path.StartsWith("/monitor/"))
	{
		var caller = data.Caller(context.Request.Headers["X-API-Key"].ToString());
		if (caller == null)
		{
			context.Response.StatusCode = 401;
			return;
		}
		context.Items["caller"] = caller;
	}
	await next();
});

Caller caller(HttpContext context) => (Caller)context.Items["caller"]!;

async Task<JsonNode?> body(HttpRequest request) => await JsonNode.ParseAsync(request.Body);

// ---------------------------------------------------------------- arm configuration, state and version
app.MapGet("/arm/config", (HttpContext c) => Results.Content(data.Arm(caller(c).Id)?["config"]?.ToJsonString() ?? "{}", "application/json"));
app.MapGet("/arm/state", (HttpContext c) => Results.Content(data.States.GetValueOrDefault(caller(c).Id)?.ToJsonString() ?? "{}", "application/json"));
app.MapPost("/arm/state", async (HttpContext c) =>
{
	var state = await body(c.Request);
	data.States[caller(c).Id] = state;
	data.Receive("states", caller(c), state);
});
app.MapGet("/arm/version", (HttpContext c) => Results.Json(new { version = data.Arm(caller(c).Id)?["version"]?.GetValue<string>() ?? "0.0.0.0" }));
app.MapGet("/arm/package/{version}", (HttpContext c, string version) =>
{
	var arm = data.Arm(caller(c).Id);
	if (arm?["version"]?.GetValue<string>() != version || arm["package"] is null)
		return Results.NotFound($"No package of version {version}");
	return Results.File(data.Zip(arm["package"]!.GetValue<string>()), "application/zip");
});

// ---------------------------------------------------------------- messages
app.MapPost("/message", async (HttpContext c) =>
{
	var node = await body(c.Request);
	data.Receive("messages", caller(c), node);
	var message = node.Deserialize<PostMessageRequest>(web)!;
	foreach (var arm in data.ArmsListening(message.Topic))
	{
		data.Inbox(arm).Enqueue(new GetNextMessageResponse
		{
			MessageId = message.Id, Topic = message.Topic, TopicType = message.TopicType,
			PayloadType = message.PayloadType, Payload = message.Payload, RoutingKey = message.RoutingKey
		});
	}
});
app.MapGet("/message", (HttpContext c) => data.Inbox(caller(c).Id).TryDequeue(out var next) ? Results.Json(next, web) : Results.NoContent());
app.MapPut("/message/{id}", async (HttpContext c, string id) => data.Receive("statuses", caller(c), await body(c.Request), id));

// ---------------------------------------------------------------- files
app.MapPost("/files/{bucket}/upload", async (HttpContext c, string bucket) =>
{
	var form = await c.Request.ReadFormAsync();
	var file = form.Files["file"];
	if (file == null)
		return Results.BadRequest("No file");
	var content = new MemoryStream();
	await file.CopyToAsync(content);
	content.Position = 0;
	// A "compression" parameter on the part's media type marks a zip of one entry.
	var zipped = file.ContentType.Contains("compression");
	var bytes = zipped ? unzip(content) : content.ToArray();
	var contentType = file.ContentType.Split(';')[0].Trim();
	var stored = new StoredFile(bytes, new GetFileMetadataResponse
	{
		BucketName = bucket, FileName = file.FileName, OriginalFileName = form["originalFileName"].FirstOrDefault(),
		ContentType = contentType, SizeBytes = bytes.Length, CreatedAt = DateTime.UtcNow
	});
	data.Files[(bucket, file.FileName)] = stored;
	data.Receive("files", caller(c), JsonSerializer.SerializeToNode(stored.Metadata, web));
	return Results.Ok();
});
app.MapGet("/files/{bucket}/stream/{file}", (HttpContext c, string bucket, string file) =>
{
	if (!data.Files.TryGetValue((bucket, file), out var stored))
		return Results.NotFound();
	if (!string.Equals(c.Request.Headers["X-ZipStream"], "True", StringComparison.OrdinalIgnoreCase))
		return Results.File(stored.Bytes, stored.Metadata.ContentType);
	var zip = new MemoryStream();
	using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
	{
		using var entry = archive.CreateEntry(file).Open();
		entry.Write(stored.Bytes);
	}
	return Results.File(zip.ToArray(), "application/zip");
});
app.MapGet("/files/{bucket}/metadata", (string bucket) =>
	Results.Json(data.Files.Where(f => f.Key.Bucket == bucket).Select(f => f.Value.Metadata).ToList(), web));
app.MapGet("/files/{bucket}/metadata/{file}", (string bucket, string file) =>
	data.Files.TryGetValue((bucket, file), out var stored) ? Results.Json(stored.Metadata, web) : Results.NotFound());
app.MapDelete("/files/{bucket}/delete/{file}", (HttpContext c, string bucket, string file) =>
{
	if (!data.Files.TryRemove((bucket, file), out _))
		return Results.NotFound();
	data.Receive("deletes", caller(c), JsonValue.Create($"{bucket}/{file}"));
	return Results.Ok();
});

// ---------------------------------------------------------------- logs, heartbeats, Monitor
app.MapPost("/logs/log", async (HttpContext c) =>
{
	// Serilog's HTTP sink sends a bare array, or an object holding it under "events".
	var node = await body(c.Request);
	var entries = node as JsonArray ?? node?["events"] as JsonArray ?? [];
	foreach (var entry in entries)
		data.Receive("logs", caller(c), entry is JsonValue v && v.TryGetValue<string>(out var text) ? JsonNode.Parse(text) : entry?.DeepClone());
});
app.MapPost("/arm/heartbeat", async (HttpContext c) => data.Receive("heartbeats", caller(c), await body(c.Request)));
app.MapPost("/polyarm/heartbeat", async (HttpContext c) => data.Receive("heartbeats", caller(c), await body(c.Request)));
app.MapGet("/arm/monitor", (HttpContext c) => monitor(c));
app.MapGet("/polyarm/monitor", (HttpContext c) => monitor(c));
app.MapPost("/monitor/notifications", async (HttpContext c) => data.Receive("notifications", new Caller(c.Request.Headers["X-Client-Key"].ToString()), await body(c.Request)));

IResult monitor(HttpContext c)
{
	if (data.Root["monitor"] is not JsonObject settings)
		return Results.NotFound("No Monitor settings");
	var answer = settings.DeepClone();
	// A relative Monitor address is this stand-in's own notification endpoint.
	if (answer["url"]?.GetValue<string>() is { } url && !url.Contains("://"))
		answer["url"] = $"http://127.0.0.1:{port}{url}";
	return Results.Content(answer.ToJsonString(), "application/json");
}

// ---------------------------------------------------------------- pools
app.MapGet("/polyarm/arms", (HttpContext c) =>
{
	var pool = data.Pool(caller(c).Id);
	var arms = (pool?["arms"] as JsonArray ?? []).Select(a => new
	{
		id = a!["id"]!.GetValue<string>(),
		apiKey = data.Arm(a["id"]!.GetValue<string>())?["key"]?.GetValue<string>() ?? "",
		enabled = a["enabled"]?.GetValue<bool>() ?? true
	});
	return Results.Json(arms.ToList());
});

// ---------------------------------------------------------------- host releases
foreach (var prefix in new[] { "arm", "polyarm" })
{
	app.MapGet($"/{prefix}/host", () =>
	{
		if (data.Root["hostReleases"]?[prefix] is not { } release)
			return Results.NotFound($"No {prefix} host is released");
		var zip = data.Zip(release["folder"]!.GetValue<string>());
		return Results.Json(new { version = release["version"]!.GetValue<string>(), sizeBytes = zip.LongLength, sha256 = data.Sha256(zip) });
	});
	app.MapGet($"/{prefix}/host/package/{{version}}", (string version) =>
	{
		var release = data.Root["hostReleases"]?[prefix];
		if (release?["version"]?.GetValue<string>() != version)
			return Results.NotFound($"Version {version} is not released");
		return Results.File(data.Zip(release["folder"]!.GetValue<string>()), "application/zip");
	});
}

// ---------------------------------------------------------------- commands
app.MapGet("/arm/command", (HttpContext c) => commandStream(c));
app.MapGet("/polyarm/command", (HttpContext c) => commandStream(c));
app.MapPut("/arm/command/{id}", (HttpContext c, string id) => acknowledge(c, id));
app.MapPut("/polyarm/command/{id}", (HttpContext c, string id) => acknowledge(c, id));

async Task commandStream(HttpContext c)
{
	var who = caller(c).Id;
	c.Response.ContentType = "text/event-stream";
	await c.Response.Body.FlushAsync();
	// Every command not yet acknowledged goes out once on each connection; a comment keeps a quiet stream alive.
	var sent = new HashSet<string>();
	var quiet = DateTime.UtcNow;
	try
	{
		while (!c.RequestAborted.IsCancellationRequested)
		{
			foreach (var command in data.Commands.Values.Where(p => p.For == who && sent.Add(p.Command.Id)).OrderBy(p => p.Queued).Select(p => p.Command).ToList())
			{
				await c.Response.WriteAsync($"data: {JsonSerializer.Serialize(command)}\n\n", c.RequestAborted);
				await c.Response.Body.FlushAsync(c.RequestAborted);
			}
			if (DateTime.UtcNow - quiet > TimeSpan.FromSeconds(10))
			{
				quiet = DateTime.UtcNow;
				await c.Response.WriteAsync(": keep-alive\n\n", c.RequestAborted);
				await c.Response.Body.FlushAsync(c.RequestAborted);
			}
			await Task.Delay(200, c.RequestAborted);
		}
	}
	catch (OperationCanceledException)
	{
	}
}

IResult acknowledge(HttpContext c, string id)
{
	data.Commands.TryRemove(id, out _);
	data.Receive("acknowledgements", caller(c), JsonValue.Create(id));
	return Results.Ok();
}

// ---------------------------------------------------------------- the stand-in's own calls
long queued = 0;
app.MapPost("/stub/command/{id}", async (HttpContext c, string id) =>
{
	var request = await body(c.Request);
	var command = new GetArmCommand
	{
		Id = request?["id"]?.GetValue<string>() ?? Guid.NewGuid().ToString(),
		Command = Enum.Parse<CommandType>(request?["command"]?.GetValue<string>() ?? "Unset", true)
	};
	data.Commands[command.Id] = (id, command, Interlocked.Increment(ref queued));
	return Results.Json(command);
});
app.MapGet("/stub/received", () =>
{
	lock (data.Received)
		return Results.Content(data.Received.ToJsonString(), "application/json");
});

app.Run();

static byte[] unzip(Stream zip)
{
	using var archive = new ZipArchive(zip, ZipArchiveMode.Read);
	var content = new MemoryStream();
	using (var entry = archive.Entries.Single().Open())
		entry.CopyTo(content);
	return content.ToArray();
}

/// <summary>Who called: an arm or a pool, by id (the Monitor by its client key).</summary>
record Caller(string Id);

record StoredFile(byte[] Bytes, GetFileMetadataResponse Metadata);

/// <summary>
/// The data file and what the stand-in was sent.
/// </summary>
class OrkData(string file)
{
	private readonly object _lock = new();
	private readonly ConcurrentDictionary<string, byte[]> _zips = new();
	private DateTime _read;

	public JsonObject Root { get; private set; } = new();
	public JsonObject Received { get; } = new();
	public ConcurrentDictionary<string, JsonNode?> States { get; } = new();
	public ConcurrentDictionary<(string Bucket, string File), StoredFile> Files { get; } = new();
	public ConcurrentDictionary<string, (string For, GetArmCommand Command, long Queued)> Commands { get; } = new();
	private readonly ConcurrentDictionary<string, ConcurrentQueue<GetNextMessageResponse>> _inboxes = new();

	public void ReloadIfChanged()
	{
		var written = File.GetLastWriteTimeUtc(file);
		if (written == _read)
			return;
		lock (_lock)
		{
			Root = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
			_read = written;
			_zips.Clear();
		}
	}

	private IEnumerable<JsonNode> list(string name) => (Root[name] as JsonArray ?? []).OfType<JsonNode>();

	public JsonNode? Arm(string id) => list("arms").FirstOrDefault(a => a["id"]?.GetValue<string>() == id);

	public JsonNode? Pool(string id) => list("pools").FirstOrDefault(a => a["id"]?.GetValue<string>() == id);

	public Caller? Caller(string apiKey)
	{
		var parts = apiKey.Split("||");
		if (parts.Length != 2)
			return null;
		var known = list("arms").Concat(list("pools")).Any(e => e["id"]?.GetValue<string>() == parts[0] && e["key"]?.GetValue<string>() == parts[1]);
		return known ? new Caller(parts[0]) : null;
	}

	public IEnumerable<string> ArmsListening(string topic) =>
		list("arms").Where(a => (a["topics"] as JsonArray ?? []).Any(t => t?.GetValue<string>() == topic)).Select(a => a["id"]!.GetValue<string>());

	public ConcurrentQueue<GetNextMessageResponse> Inbox(string armId) => _inboxes.GetOrAdd(armId, _ => new());

	public void Receive(string kind, Caller from, JsonNode? what, string? about = null)
	{
		lock (Received)
		{
			if (Received[kind] is not JsonArray entries)
				Received[kind] = entries = [];
			entries.Add(new JsonObject { ["from"] = from.Id, ["about"] = about, ["at"] = DateTime.UtcNow, ["body"] = what?.DeepClone() });
		}
	}

	/// <summary>A folder named in the data file, relative to the file, zipped; made once for each reading of the file.</summary>
	public byte[] Zip(string folder) => _zips.GetOrAdd(folder, f =>
	{
		var zip = new MemoryStream();
		ZipFile.CreateFromDirectory(Path.Combine(Path.GetDirectoryName(file)!, f), zip);
		return zip.ToArray();
	});

	public string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
