// Stand-in for the Monitor client libraries (Monitor.Client and Monitor.Shared.Client), which no registry serves. Like
// the real client it posts each notification to the Monitor at its Url: POST {Url}/notifications, with the client key
// in the X-Client-Key header.
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Monitor.Shared.Client;

namespace Monitor.Shared.Client
{
	/// <summary>A connection to the Monitor, for one application and system.</summary>
	public interface IClientConnection
	{
		/// <summary>The same Monitor, reporting for another system.</summary>
		IClientConnection ForSystem(string systemName);

		/// <summary>Forwards a notification to the Monitor.</summary>
		Task NotifyAsync(string message, string? category = null, int? priority = null);
	}
}

namespace Monitor.Client
{
	public sealed class MonitorClientOptions
	{
		public bool Enabled { get; set; }
		public string? Url { get; set; }
		public string? ApplicationName { get; set; }
		public string? SystemName { get; set; }
		public string? ClientKey { get; set; }
	}

	/// <summary>The connection that reports nothing.</summary>
	public static class NoMonitor
	{
		public static IClientConnection Client { get; } = new NoConnection();

		private sealed class NoConnection : IClientConnection
		{
			public IClientConnection ForSystem(string systemName) => this;
			public Task NotifyAsync(string message, string? category = null, int? priority = null) => Task.CompletedTask;
		}
	}

	public static class MonitorClientFactory
	{
		/// <exception cref="ArgumentException">The options lack the Url, the application, the system or the client key.</exception>
		public static IClientConnection CreateMonitorClient(MonitorClientOptions options, ILogger? logger, string name)
		{
			string required(string? value, string what) =>
				string.IsNullOrWhiteSpace(value) ? throw new ArgumentException($"The Monitor client '{name}' has no {what}") : value;

			var client = new HttpClient { BaseAddress = new Uri(required(options.Url, "Url").TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(15) };
			client.DefaultRequestHeaders.Add("X-Client-Key", required(options.ClientKey, "client key"));
			return new Connection(client, required(options.ApplicationName, "application name"), required(options.SystemName, "system name"), logger);
		}

		private sealed class Connection(HttpClient client, string application, string system, ILogger? logger) : IClientConnection, IDisposable
		{
			public IClientConnection ForSystem(string systemName) => new Connection(client, application, systemName, logger);

			/// <summary>A notification that does not arrive is logged, not thrown.</summary>
			public async Task NotifyAsync(string message, string? category = null, int? priority = null)
			{
				try
				{
					using var response = await client.PostAsJsonAsync("notifications",
						new { applicationName = application, systemName = system, message, category, priority });
					response.EnsureSuccessStatusCode();
				}
				catch (Exception e)
				{
					logger?.LogWarning("Could not notify the Monitor: {Reason}", e.Message);
				}
			}

			public void Dispose() => client.Dispose();
		}
	}
}
