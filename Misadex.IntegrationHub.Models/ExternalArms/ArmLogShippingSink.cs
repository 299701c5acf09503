using System.Net.Http.Json;
using Serilog.Core;
using Serilog.Events;

namespace Misadex.IntegrationHub.Models.ExternalArms;

/// <summary>
/// Serilog sink that posts log events to the ork as batches.
/// </summary>
public sealed class ArmLogShippingSink : IBatchedLogEventSink, IDisposable
{
	private readonly string _armId;
	private readonly HttpClient _client;

	public ArmLogShippingSink(ArmImplementation.ArmStaticConfiguration arm)
	{
		_armId = arm.ArmId;

		// An OrkTransport (if provided) is user-owned, shared and reused - it has to outlive this client, so never dispose it.
		HttpMessageHandler handler = arm.OrkTransport ?? new SocketsHttpHandler();

		// The handler is disposed only when this sink created it.
		_client = new HttpClient(handler, disposeHandler: arm.OrkTransport == null) { BaseAddress = new(arm.OrchestratorApiBaseUrl), Timeout = TimeSpan.FromSeconds(15) };
		_client.DefaultRequestHeaders.Add("X-API-Key", arm.ArmId + "||" + arm.ApiKey);
	}

	public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
	{
		// Every event is tagged with this sink's arm ID, whatever properties it carries.
		List<ArmLogMessage> messages = batch.Select(e => ArmLogFormatter.ToMessage(e, _armId)).ToList();
		using HttpResponseMessage response = await _client.PostAsJsonAsync("/logs/log", messages);
		// Throwing on failure lets Serilog's batching retry or drop the batch under its own rules.
		response.EnsureSuccessStatusCode();
	}

	public Task OnEmptyBatchAsync() => Task.CompletedTask;

	public void Dispose() => _client.Dispose();
}
