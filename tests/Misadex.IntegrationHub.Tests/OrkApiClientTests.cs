/*
 * Tests OrkApiClient in two ways. The first runs against the shared ork and goes through every
 * call of the contract in turn; its steps depend on each other, since the state, message and file
 * calls read back what earlier calls wrote. The second runs against a scripted handler that
 * answers a set list of status codes, to pin down which failures are retried and how often.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Misadex.IntegrationHub.Models;
using Misadex.IntegrationHub.Models.ArmImplementation;

namespace Misadex.IntegrationHub.Tests;

public class OrkApiClientTests
{
	public record State(int Count);

	/// <summary>Every call of the client, against the stand-in.</summary>
	[Fact]
	public async Task ClientMakesEveryCallOfTheContract()
	{
		var ork = OrkStandIn.Instance;
		using var client = new OrkApiClient("api-arm", "k6", ork.BaseUrl, CancellationToken.None);

		Assert.Equal(7, (await client.GetConfig<PeriodicArmBaseConfig>()).PollingIntervalSeconds);
		await client.SetState(new State(5));
		Assert.Equal(5, (await client.GetState<State>()).Count);
		Assert.Equal(new Version(1, 2, 3, 4), await client.GetVersion());

		var id = Guid.NewGuid();
		await client.SendMessage(id, "nobody", TopicType.Update, new JsonObject { ["a"] = 1 }, "Thing", "key-1");
		// Nothing is queued for api-arm, so polling gives null.
		Assert.Null(await client.GetNextMessage());
		await client.UpdateMessage(id, RecipientArmStatus.Retry, [new LogMessage { Message = "later" }], DateTime.UtcNow);
		Assert.Equal("Retry", (await ork.Statuses("api-arm"))[id.ToString()]);
		var sent = Assert.Single(await ork.Received("messages", "api-arm"));
		Assert.Equal("key-1", sent["routingKey"]!.GetValue<string>());

		// The folder in the upload name is dropped, as the later download of plain.txt shows. The
		// last argument is what GetFileInfo reports as the original file name.
		await client.UploadFile("bucket", "in/plain.txt", "text/plain", new MemoryStream("plain"u8.ToArray()), false, "original.txt");
		await client.UploadFile("bucket", "zipped.txt", "text/plain", new MemoryStream("zipped"u8.ToArray()), true);
		// Each file is read back with the same zip flag it was uploaded with.
		Assert.Equal("plain", await read(await client.DownloadFile("bucket", "plain.txt", false)));
		Assert.Equal("zipped", await read(await client.DownloadFile("bucket", "zipped.txt", true)));
		var info = await client.GetFileInfo("bucket", "plain.txt");
		Assert.Equal("original.txt", info!.OriginalFileName);
		// Five bytes: the length of the plain text.
		Assert.Equal(5, info.SizeBytes);
		Assert.Equal(2, (await client.GetFiles("bucket")).Count);
		await client.DeleteFile("bucket", "plain.txt");
		Assert.Null(await client.GetFileInfo("bucket", "plain.txt"));
		// A hash or a question mark in a name is part of the name.
		await client.UploadFile("bucket", "odd #1?.txt", "text/plain", new MemoryStream("odd"u8.ToArray()), false);
		Assert.NotNull(await client.GetFileInfo("bucket", "odd #1?.txt"));
		await client.DeleteFile("bucket", "odd #1?.txt");
		Assert.Null(await client.GetFileInfo("bucket", "odd #1?.txt"));
		// A bucket that does not exist lists as empty rather than failing.
		Assert.Empty(await client.GetFiles("no-bucket"));
	}

	private static async Task<string> read(Stream stream) => await new StreamReader(stream, Encoding.UTF8).ReadToEndAsync();

	/// <summary>Answers the statuses in turn, and counts the calls.</summary>
	private sealed class Answers(params HttpStatusCode[] statuses) : HttpMessageHandler
	{
		/// <summary>
		/// Counts every request, and the count also picks the answer. The index is clamped to the
		/// last status, so a list of one status gives that status every time.
		/// </summary>
		public int Calls;

		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
		{
			var status = statuses[Math.Min(Calls++, statuses.Length - 1)];
			// Every response carries a version body, but only a successful one is expected to be
			// read.
			return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent("""{"version":"2.0"}""") });
		}
	}

	/// <summary>
	/// The handler answers every request, so the address is never contacted. The tests show this
	/// policy allows three retries after the first try: a lasting failure makes four calls.
	/// </summary>
	private static OrkApiClient client(HttpMessageHandler handler) =>
		new("arm", "key", "http://127.0.0.1:1", new OrkApiClientRetryPolicy(3, 0, 1), handler, CancellationToken.None);

	[Fact]
	public async Task TransientFailuresAreRetriedAndOthersAreNot()
	{
		// 503, then 429, then 200: both transient failures are retried, making three calls in all.
		var transient = new Answers(HttpStatusCode.ServiceUnavailable, HttpStatusCode.TooManyRequests, HttpStatusCode.OK);
		Assert.Equal(new Version(2, 0), await client(transient).GetVersion());
		Assert.Equal(3, transient.Calls);

		// A 400 is not retried: one call, and the thrown exception carries the status.
		var refused = new Answers(HttpStatusCode.BadRequest);
		var e = await Assert.ThrowsAsync<HttpRequestException>(() => client(refused).GetVersion());
		Assert.Equal(HttpStatusCode.BadRequest, e.StatusCode);
		Assert.Equal(1, refused.Calls);

		// Polling never throws: a failure that outlasts the retries reads as no message.
		var down = new Answers(HttpStatusCode.InternalServerError);
		Assert.Null(await client(down).GetNextMessage());
		Assert.Equal(4, down.Calls);
	}
}
