using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Misadex.IntegrationHub.Models.ArmImplementation;
using Misadex.IntegrationHub.Models.ExternalBus;
using Serilog;

namespace Misadex.IntegrationHub.Models;

/// <summary>
/// HTTP client for calling the ork from an arm.
/// </summary>
public class OrkApiClient : HttpClient
{
	/// <summary>
	/// Form-data field name that carries the caller's original file name alongside an upload.
	/// </summary>
	public const string OriginalFileNameFormField = "originalFileName";
	/// <summary>
	/// Used only for the config payload; state and other responses use the default options.
	/// </summary>
	private static readonly JsonSerializerOptions configOptions = new(JsonSerializerDefaults.Web)
	{
		// The config payload uses string-based enums.
		Converters = { new JsonStringEnumConverter() }
	};
	private readonly CancellationToken _ct;
	private readonly OrkApiClientRetryHandler _retry;

	/// <summary>
	/// Sets a 15-second timeout; the retry-policy overloads keep the HttpClient default timeout
	/// instead.
	/// </summary>
	public OrkApiClient(string armId, string apiKey, string orchestratorApiBaseUrl, CancellationToken ct)
	{
		_ct = ct;
		_retry = new(OrkApiClientRetryPolicy.Default, ct);
		Timeout = TimeSpan.FromSeconds(15);
		BaseAddress = new(orchestratorApiBaseUrl);
		DefaultRequestHeaders.Add("Accept", "application/json");
		// The key header joins arm ID and API key with "||", the same format the log sink sends.
		DefaultRequestHeaders.Add("X-API-Key", armId + "||" + apiKey);
	}

	public OrkApiClient(string armId, string apiKey, string orchestratorApiBaseUrl, OrkApiClientRetryPolicy retryPolicy, CancellationToken ct)
	{
		_ct = ct;
		_retry = new(retryPolicy, ct);
		BaseAddress = new(orchestratorApiBaseUrl);
		DefaultRequestHeaders.Add("Accept", "application/json");
		DefaultRequestHeaders.Add("X-API-Key", armId + "||" + apiKey);
	}

	/// <summary>
	/// The handler is not disposed with this client, so a shared handler can outlive it.
	/// </summary>
	public OrkApiClient(string armId, string apiKey, string orchestratorApiBaseUrl, OrkApiClientRetryPolicy retryPolicy, HttpMessageHandler handler, CancellationToken ct)
		: base(handler, false)
	{
		_ct = ct;
		_retry = new(retryPolicy, ct);
		BaseAddress = new(orchestratorApiBaseUrl);
		DefaultRequestHeaders.Add("Accept", "application/json");
		DefaultRequestHeaders.Add("X-API-Key", armId + "||" + apiKey);
	}

	/// <summary>
	/// Get the arm configuration from the ork. Corresponds to GET /arm/config.
	/// </summary>
	public async Task<TConfigType> GetConfig<TConfigType>()
	{
		// The lambda is re-run for each attempt, so every retry issues a fresh request with the
		// per-attempt token.
		HttpResponseMessage response = await _retry.Request(async (token) => await GetAsync("/arm/config", token) ?? throw new InvalidOperationException(), $"/arm/config");
		response = await ensureSuccess(response, $"/arm/config");
		return await response.Content.ReadFromJsonAsync<TConfigType>(configOptions, _ct) ?? throw new InvalidOperationException();
	}

	/// <summary>
	/// Get the arm state from the ork. Corresponds to GET /arm/state.
	/// </summary>
	public async Task<TStateType> GetState<TStateType>()
	{
		HttpResponseMessage response = await _retry.Request(async (token) => await GetAsync("/arm/state", token) ?? throw new InvalidOperationException(), $"/arm/state");
		response = await ensureSuccess(response, $"/arm/state");
		return await response.Content.ReadFromJsonAsync<TStateType>(_ct) ?? throw new InvalidOperationException();
	}

	/// <summary>
	/// Save the arm state on the ork. Corresponds to POST /arm/state.
	/// </summary>
	public async Task SetState<TStateType>(TStateType state)
	{
		var response = await _retry.Request(async (token) => await this.PostAsJsonAsync("/arm/state", state, token), $"/arm/state");
		_ = await ensureSuccess(response, $"/arm/state");
	}

	/// <summary>
	/// Get the version of the arm according to the ork. Corresponds to GET /arm/version.
	/// </summary>
	public async Task<Version> GetVersion()
	{
		HttpResponseMessage response = await _retry.Request(async (token) => await GetAsync("/arm/version", token) ?? throw new InvalidOperationException(), $"/arm/version");
		response = await ensureSuccess(response, $"/arm/version");
		JsonObject json = await response.Content.ReadFromJsonAsync<JsonObject>(_ct) ?? throw new InvalidOperationException();
		// A missing "version" field becomes 0.0.0; a present but malformed value makes
		// Version.Parse throw.
		return Version.Parse(json["version"]?.GetValue<string>() ?? "0.0.0");
	}

	public Task SendMessage(Guid id, string topic, TopicType topicType, JsonObject payload, string? payloadType = null)
	{
		return SendMessage(id, topic, topicType, payload, payloadType, null);
	}

	/// <summary>
	/// Send (or optionally re-send) a message from the arm to the ork. Corresponds to POST /message.
	/// </summary>
	/// <param name="id">Messages ID</param>
	/// <param name="topic">Topic of the message</param>
	/// <param name="topicType">Type of the topic</param>
	/// <param name="payload">Payload of the message (any JSON)</param>
	/// <param name="payloadType">Type of the payload (optional)</param>
	/// <param name="routingKey">Routing key of the message (optional)</param>
	public async Task SendMessage(Guid id, string topic, TopicType topicType, JsonObject payload, string? payloadType, string? routingKey)
	{
		var response = await _retry.Request(async (token) => await this.PostAsJsonAsync("/message", new PostMessageRequest
		{
			Id = id,
			Topic = topic,
			TopicType = topicType,
			PayloadType = payloadType,
			Payload = payload,
			RoutingKey = routingKey
		}, token), $"/message");
		_ = await ensureSuccess(response, $"/message");
	}

	/// <summary>
	/// Polls for a new message that the arm can process. Corresponds to GET /message. Returns null if there are no messages.
	/// </summary>
	/// <returns>The next message or null if there are no (new) messages</returns>
	public async Task<GetNextMessageResponse?> GetNextMessage()
	{
		// A transient status that persists after all retries reaches the checks below as a normal
		// response.
		HttpResponseMessage response = await _retry.Request(async (token) => await GetAsync("/message", token), $"/message");
		// 204 means the queue is empty; this is the usual idle result, not an error.
		if (response.StatusCode == HttpStatusCode.NoContent)
		{
			return null;
		}

		if (response.StatusCode == HttpStatusCode.OK)
		{
			return await response.Content.ReadFromJsonAsync<GetNextMessageResponse>(_ct);
		}

		// Any other status is logged and treated as "no message", so polling callers never see an
		// exception here.
		int code = (int)response.StatusCode;
		string content = await readBody(response);
		Log.Error("Could not get the next message from the Ork: {Status} {Body}", code, content);
		return null;
	}

	/// <summary>
	/// Updates the status and logs of a message on the ork. Corresponds to PUT /message/{messageId}.
	/// </summary>
	/// <param name="messageId">ID of the message</param>
	/// <param name="newStatus">New status of the message</param>
	/// <param name="logMessages">Log messages to append to the message</param>
	/// <param name="retryAfter">(Optional) Do not try again before this date</param>
	public async Task UpdateMessage(Guid messageId, RecipientArmStatus newStatus, List<LogMessage>? logMessages, DateTime? retryAfter)
	{
		var body = new PutMessageRequest
		{
			NewStatus = newStatus,
			LogMessages = logMessages,
			RetryAfter = retryAfter
		};
		var response = await _retry.Request(async (token) => await this.PutAsJsonAsync($"/message/{messageId}", body, token), $"/message/{messageId}");
		_ = await ensureSuccess(response, $"/message/{messageId}");
	}

	/// <summary>
	/// Upload a file to the ork. Corresponds to POST /files/{bucketName}/upload.
	/// </summary>
	/// <param name="bucketName">Name of the bucket on the ork</param>
	/// <param name="fileName">Name of the file (may contain a relative path)</param>
	/// <param name="contentType">Content-Type (MIME type)</param>
	/// <param name="fileStream">The stream to send</param>
	/// <param name="zipStream">True if the stream should be compressed (zip) and uploaded with compression-metadata</param>
	/// <param name="originalFileName">Name of the original file, form-data "originalFileName"</param>
	public async Task UploadFile(string bucketName, string fileName, string contentType, Stream fileStream, bool zipStream, string? originalFileName = null)
	{
		// Retries need a rewindable stream: zipped or non-seekable input is buffered into a stream owned here.
		Stream? ownStream = null;
		// Zipping reads the whole input into memory before the first attempt.
		if (zipStream)
		{
			ownStream = await StreamCompression.ZipStream(fileName, fileStream);
			fileStream = ownStream;
		}
		else if (!fileStream.CanSeek) {
			var buffered = new MemoryStream();
			await fileStream.CopyToAsync(buffered, _ct);
			ownStream = buffered;
			fileStream = ownStream;
		}
		// A seekable caller stream is rewound to its current position on every attempt.
		long start = ownStream != null ? 0 : fileStream.Position;
		try {
			var response = await _retry.Request(async (token) => {
				// Without this reset a retry would send from wherever the previous attempt stopped
				// reading.
				fileStream.Position = start;
				var content = new StreamContent(fileStream);
				// The parameterless "compression" media-type parameter marks a zipped upload for
				// the ork.
				content.Headers.ContentType = !zipStream
					? new MediaTypeHeaderValue(contentType)
					: new MediaTypeHeaderValue(contentType) { Parameters = { new NameValueHeaderValue("compression") } };
				var formMessage = new MultipartFormDataContent();
				// Only the last path segment goes out as the multipart file name; directories in
				// fileName are dropped.
				formMessage.Add(content, "file", Path.GetFileName(fileName));
				if (originalFileName != null) {
					formMessage.Add(new StringContent(originalFileName), OriginalFileNameFormField);
				}
				return await PostAsync($"/files/{bucketName}/upload", formMessage, token);
			}, $"/files/{bucketName}/upload");
			_ = await ensureSuccess(response, $"/files/{bucketName}/upload");
		} finally {
			// A caller-supplied stream is left open; only the buffer or zip created here is
			// disposed.
			if (ownStream != null) {
				await ownStream.DisposeAsync();
			}
		}
	}

	/// <summary>
	/// Downloads a file from the ork. Corresponds to GET /files/{bucketName}/stream/{fileName}.
	/// </summary>
	/// <param name="bucketName">Name of the bucket on the ork</param>
	/// <param name="fileName">Name of the file</param>
	/// <param name="useCompression">True if the response is expected to be compressed and should be decompressed here</param>
	/// <returns>The file as a stream (decompressed if useCompression is true)</returns>
	public async Task<Stream> DownloadFile(string bucketName, string fileName, bool useCompression)
	{
		// Bucket and file names are escaped, as in the other calls that name a file, so names with
		// slashes or spaces stay one segment.
		string path = $"files/{Uri.EscapeDataString(bucketName)}/stream/{Uri.EscapeDataString(fileName)}";
		var response = await _retry.Request(async (token) => {
			// A new request message is built per attempt because a sent HttpRequestMessage cannot
			// be sent again.
			var req = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseAddress!, path));
			try {
				// Tells the ork whether to zip the body; the value goes out as "True" or "False".
				req.Headers.Add("X-ZipStream", useCompression.ToString(CultureInfo.InvariantCulture));
				return await SendAsync(req, token);
			} finally {
				req.Dispose();
			}
		}, $"/files/{bucketName}/stream/{fileName}");
		response = await ensureSuccess(response, $"/files/{bucketName}/stream/{fileName}");
		// The caller owns the returned stream and must dispose it.
		Stream? stream = await response.Content.ReadAsStreamAsync(_ct);
		if (!useCompression) {
			return stream;
		}
		(_, Stream decompressedStream) = await StreamCompression.UnzipStream(stream);
		return decompressedStream;
	}

	/// <summary>
	/// Get information (metadata) about a file on the ork. Corresponds to GET /files/{bucketName}/metadata/{fileName}.
	/// </summary>
	public async Task<GetFileMetadataResponse?> GetFileInfo(string bucketName, string fileName)
	{
		var response = await _retry.Request(async (token) => await GetAsync($"/files/{Uri.EscapeDataString(bucketName)}/metadata/{Uri.EscapeDataString(fileName)}", token), $"/files/{bucketName}/metadata/{fileName}");
		// 404 is an answer, not a failure: the file does not exist.
		if (response.StatusCode == HttpStatusCode.NotFound) {
			return null;
		}
		_ = await ensureSuccess(response, $"/files/{bucketName}/metadata/{fileName}");
		return await response.Content.ReadFromJsonAsync<GetFileMetadataResponse>(_ct);
	}

	/// <summary>
	/// Get information (metadata) about all files in a bucket on the ork. Corresponds to GET /files/{bucketName}/metadata.
	/// </summary>
	public async Task<List<GetFileMetadataResponse>> GetFiles(string bucketName)
	{
		var response = await _retry.Request(async (token) => await GetAsync($"/files/{bucketName}/metadata", token), $"/files/{bucketName}/metadata");
		// A missing bucket reads as empty rather than an error.
		if (response.StatusCode == HttpStatusCode.NotFound) {
			return new List<GetFileMetadataResponse>();
		}
		_ = await ensureSuccess(response, $"/files/{bucketName}/metadata");
		return await response.Content.ReadFromJsonAsync<List<GetFileMetadataResponse>>(_ct) ?? new List<GetFileMetadataResponse>();
	}

	/// <summary>
	/// Deletes a file on the ork. Corresponds to DELETE /files/{bucketName}/delete/{fileName}.
	/// </summary>
	public async Task DeleteFile(string bucketName, string fileName)
	{
		var response = await _retry.Request(async (token) => await DeleteAsync($"/files/{Uri.EscapeDataString(bucketName)}/delete/{Uri.EscapeDataString(fileName)}", token), $"/files/{bucketName}/delete/{fileName}");
		_ = await ensureSuccess(response, $"/files/{bucketName}/delete/{fileName}");
	}

	/// <summary>
	/// Only the first 500 characters of the error body go into the exception message.
	/// </summary>
	private async Task<HttpResponseMessage> ensureSuccess(HttpResponseMessage response, string requestUri)
	{
		if (response.IsSuccessStatusCode) {
			return response;
		}
		string content = await readBody(response);
		throw new HttpRequestException($"Ork call '{requestUri}' failed with {(int)response.StatusCode} {response.StatusCode}: {content}", null, response.StatusCode);
	}

	/// <summary>
	/// Reads an error response body, capped so a huge error page doesn't get logged or kept around.
	/// </summary>
	private async Task<string> readBody(HttpResponseMessage response)
	{
		string result = await response.Content.ReadAsStringAsync(_ct);
		// Example: a 2,000-character body keeps characters 0-499 plus an ellipsis.
		return result.Length > 500 ? result[..500] + "…" : result;
	}

}

/// <summary>
/// Wraps a request in a Polly retry policy; a new policy is built for each call.
/// </summary>
public class OrkApiClientRetryHandler
{
	private readonly CancellationToken _ct;
	private readonly int _maxRetries;
	private readonly int _firstHalfSeconds;
	private readonly double _secondHalfBase;

	public OrkApiClientRetryHandler(OrkApiClientRetryPolicy policy, CancellationToken ct)
	{
		_ct = ct;
		_maxRetries = policy.MaxRetries;
		_firstHalfSeconds = policy.FirstHalfDelaySeconds;
		_secondHalfBase = policy.SecondHalfExponentialBase;
	}

	public async Task<HttpResponseMessage> Request(Func<CancellationToken, Task<HttpResponseMessage>> action, string requestUri)
	{
		var retryPolicy = Polly.Policy
			.Handle<HttpRequestException>(x => !x.StatusCode.HasValue || IsTransient(x.StatusCode.Value))
			.Or<System.Net.Sockets.SocketException>()
			.Or<TaskCanceledException>()
			.OrResult<HttpResponseMessage>(x => IsTransient(x.StatusCode))
			.WaitAndRetryAsync(_maxRetries, retryAttempt => {
				// With the default 20 retries: attempts 1-10 wait 30 s each; attempt 11 waits 2.25
				// s, 12 waits about 5.1 s, rising to 2.25^10, about 3,300 s, at attempt 20.
				int firstHalfRetries = _maxRetries / 2;
				TimeSpan waitDuration = retryAttempt <= firstHalfRetries ? TimeSpan.FromSeconds(_firstHalfSeconds) : TimeSpan.FromSeconds(Math.Pow(_secondHalfBase, retryAttempt - firstHalfRetries));
				if (retryAttempt <= firstHalfRetries) {
					Log.Warning($"Error calling API '{requestUri}' retrying in {waitDuration.TotalSeconds} seconds. Attempt {retryAttempt} of {_maxRetries}");
				}
				// Second-half retries log at Error level because the outage has lasted a while by
				// then.
				if (retryAttempt > firstHalfRetries) {
					Log.Error($"Error calling API '{requestUri}' retrying in {waitDuration.TotalSeconds} seconds. Attempt {retryAttempt} of {_maxRetries}");
				}

				return waitDuration;
			});
		// Cancelling the token stops waiting between attempts and ends the retry loop.
		return await retryPolicy.ExecuteAsync(action, _ct);
	}

	/// <summary>
	/// True for failures worth retrying - server errors (5xx), timeouts and rate limits. Other HTTP errors (4xx) go straight to the caller.
	/// </summary>
	public static bool IsTransient(HttpStatusCode status) => (int)status >= 500 || status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests;
}

public class OrkApiClientRetryPolicy
{
	public OrkApiClientRetryPolicy(int maxRetries, int firstHalfDelaySeconds, double secondHalfExponentialBase)
	{
		MaxRetries = maxRetries;
		FirstHalfDelaySeconds = firstHalfDelaySeconds;
		SecondHalfExponentialBase = secondHalfExponentialBase;
	}

	public int MaxRetries { get; }
	public int FirstHalfDelaySeconds { get; }
	public double SecondHalfExponentialBase { get; }
	/// <summary>
	/// Mutable static field; a replacement value affects clients constructed afterward.
	/// </summary>
	public static OrkApiClientRetryPolicy Default = new OrkApiClientRetryPolicy(maxRetries: 20, firstHalfDelaySeconds: 30, secondHalfExponentialBase: 2.25);
}
