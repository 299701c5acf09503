using System.Text.Json;

namespace Misadex.IntegrationHub.Models.ExternalArms;

/// <summary>
/// Opens the ork's stream of server-sent commands, reads the command of each event, and says how long to wait before
/// opening it again.
/// </summary>
/// <remarks>
/// The ork keeps the stream alive with comment lines. A stream that stays silent for longer than
/// <see cref="SilenceTimeout"/> is taken as lost: reading it throws <see cref="TimeoutException"/>.
/// </remarks>
public static class CommandStream
{
	/// <summary>The wait before the first attempt to open the stream again.</summary>
	public static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(2);

	/// <summary>The longest wait between two attempts.</summary>
	public static readonly TimeSpan MaxRetryDelay = TimeSpan.FromMinutes(2);

	/// <summary>How long the stream may stay silent, opening included.</summary>
	public static TimeSpan SilenceTimeout { get; set; } = TimeSpan.FromSeconds(90);

	/// <summary>Doubles the wait, up to <see cref="MaxRetryDelay"/>.</summary>
	public static TimeSpan NextRetryDelay(TimeSpan current) => current * 2 < MaxRetryDelay ? current * 2 : MaxRetryDelay;

	/// <exception cref="HttpRequestException">The ork answered with a failure status.</exception>
	/// <exception cref="TimeoutException">The ork did not answer in time.</exception>
	public static async Task<Stream> OpenAsync(HttpClient client, string path, CancellationToken ct)
	{
		using var opening = CancellationTokenSource.CreateLinkedTokenSource(ct);
		opening.CancelAfter(SilenceTimeout);
		HttpResponseMessage response;
		try
		{
			response = await client.GetAsync(path, HttpCompletionOption.ResponseHeadersRead, opening.Token);
		}
		catch (OperationCanceledException) when (!ct.IsCancellationRequested)
		{
			throw new TimeoutException($"The ork did not answer {path} within {SilenceTimeout}");
		}

		try
		{
			response.EnsureSuccessStatusCode();
			return new SilenceGuard(await response.Content.ReadAsStreamAsync(ct), response);
		}
		catch
		{
			response.Dispose();
			throw;
		}
	}

	/// <summary>The command an event carries, or null when its data is not a command, so that the event is skipped.</summary>
	public static GetArmCommand? Parse(ReadOnlySpan<byte> data)
	{
		try
		{
			return JsonSerializer.Deserialize<GetArmCommand>(data);
		}
		catch (JsonException)
		{
			return null;
		}
	}

	/// <summary>
	/// Reads the stream, and throws <see cref="TimeoutException"/> when a read waits longer than the silence timeout.
	/// </summary>
	private sealed class SilenceGuard(Stream inner, HttpResponseMessage response) : Stream
	{
		public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
		{
			using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
			read.CancelAfter(SilenceTimeout);
			try
			{
				return await inner.ReadAsync(buffer, read.Token);
			}
			catch (OperationCanceledException) when (!ct.IsCancellationRequested)
			{
				throw new TimeoutException($"The command stream was silent for {SilenceTimeout}");
			}
		}

		public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
			ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

		public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, default).GetAwaiter().GetResult();

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				inner.Dispose();
				response.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
