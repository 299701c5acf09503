// Stand-in for Topshelf, the Windows service host, which no registry serves here. It runs the service in the console:
// it applies the --name switches, constructs the service and starts it, takes a line N on standard input as custom
// command N, and stops the service on Ctrl+C or SIGTERM. Installing and controlling Windows services needs Windows:
// those verbs are refused with a message.
using System.Runtime.InteropServices;
using Topshelf.Logging;
using Topshelf.Runtime;

namespace Topshelf
{
	/// <summary>How the run ended.</summary>
	public enum TopshelfExitCode
	{
		Ok = 0,
		AbnormalExit = 1,
		InvalidArgument = 2,
		NotRunningOnWindows = 11
	}

	/// <summary>A setting the service cannot run with.</summary>
	public class HostConfigurationException : Exception
	{
		public HostConfigurationException(string message)
			: base(message)
		{
		}
	}

	/// <summary>The host a service runs in, as handed to its custom command handler.</summary>
	public interface HostControl
	{
	}

	public static class HostFactory
	{
		/// <summary>Configures the service from the command line and the callback, and runs it until it is stopped.</summary>
		public static TopshelfExitCode Run(Action<HostConfigurator> configure)
		{
			var configurator = new HostConfigurator(Environment.GetCommandLineArgs().Skip(1).ToArray());
			try
			{
				configure(configurator);
				return configurator.Run();
			}
			catch (HostConfigurationException e)
			{
				HostLogger.Error("The service is not configured: " + e.Message);
				return TopshelfExitCode.AbnormalExit;
			}
		}
	}

	public sealed class HostConfigurator
	{
		private static readonly string[] windowsVerbs = ["install", "uninstall", "start", "stop"];
		private readonly string[] _args;
		private readonly Dictionary<string, Action<bool>> _switches = new(StringComparer.OrdinalIgnoreCase);
		private ConsoleServiceHost? _service;
		private string? _refusal;

		internal HostConfigurator(string[] args) => _args = args;

		internal string ServiceName { get; private set; } = "service";
		internal TimeSpan StopTimeout { get; private set; } = TimeSpan.FromSeconds(150);

		public void AddCommandLineSwitch(string name, Action<bool> apply) => _switches[name] = apply;

		/// <summary>Applies the switches of the command line; a Windows service verb or an unknown argument is refused.</summary>
		public void ApplyCommandLine()
		{
			foreach (var arg in _args)
			{
				var name = arg.TrimStart('-');
				if (windowsVerbs.Contains(name, StringComparer.OrdinalIgnoreCase))
					_refusal ??= $"'{name}' controls a Windows service, which needs Windows; here the service runs in the console";
				else if (arg.StartsWith('-') && _switches.TryGetValue(name, out var apply))
					apply(true);
				else
					_refusal ??= $"Unknown argument '{arg}'";
			}
		}

		public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
		{
			var service = new ServiceConfigurator<T>();
			configure(service);
			_service = service.Build(this);
		}

		public void SetStopTimeout(TimeSpan timeout) => StopTimeout = timeout;
		public void SetServiceName(string name) => ServiceName = name;
		public void SetDisplayName(string name) => HostLogger.Info("Service: " + name);

		// What the service control manager would be told; a console has none.
		public void SetDescription(string description) { }
		public void RunAsNetworkService() { }
		public void StartAutomaticallyDelayed() { }
		public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) => configure(new ServiceRecoveryConfigurator());

		internal TopshelfExitCode Run()
		{
			if (_refusal != null)
			{
				HostLogger.Error(_refusal);
				return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? TopshelfExitCode.InvalidArgument : TopshelfExitCode.NotRunningOnWindows;
			}
			return _service?.Run() ?? throw new HostConfigurationException("No service was configured");
		}
	}

	public sealed class ServiceRecoveryConfigurator
	{
		public void RestartService(TimeSpan delay) { }
	}

	public sealed class ServiceConfigurator<T> where T : class
	{
		private Func<string, T>? _construct;
		private Action<T> _started = _ => { };
		private Action<T> _stopped = _ => { };
		private Action<T, HostControl, int> _custom = (_, _, _) => { };

		public void ConstructUsing(Func<string, T> construct) => _construct = construct;
		public void WhenStarted(Action<T> started) => _started = started;
		public void WhenStopped(Action<T> stopped) => _stopped = stopped;
		public void WhenCustomCommandReceived(Action<T, HostControl, int> custom) => _custom = custom;

		internal ConsoleServiceHost Build(HostConfigurator host)
		{
			var construct = _construct ?? throw new HostConfigurationException("The service has no ConstructUsing");
			T? service = null;
			return new ConsoleServiceHost(host,
				() => _started(service = construct(host.ServiceName)),
				() => _stopped(service!),
				(control, command) => _custom(service!, control, command));
		}
	}
}

namespace Topshelf.Runtime
{
	/// <summary>Runs one service in the console until Ctrl+C or SIGTERM.</summary>
	internal sealed class ConsoleServiceHost(HostConfigurator host, Action start, Action stop, Action<HostControl, int> custom) : HostControl
	{
		private readonly TaskCompletionSource _stop = new(TaskCreationOptions.RunContinuationsAsynchronously);

		public TopshelfExitCode Run()
		{
			Console.CancelKeyPress += (_, e) =>
			{
				e.Cancel = true;
				_stop.TrySetResult();
			};
			using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
			{
				context.Cancel = true;
				_stop.TrySetResult();
			});

			HostLogger.Info($"Starting {host.ServiceName}; Ctrl+C stops it, a number on a line sends that custom command");
			start();
			var input = new Thread(readCommands) { IsBackground = true };
			input.Start();
			_stop.Task.Wait();

			HostLogger.Info($"Stopping {host.ServiceName}");
			var stopping = Task.Run(stop);
			if (!stopping.Wait(host.StopTimeout))
			{
				HostLogger.Error($"{host.ServiceName} did not stop within {host.StopTimeout}");
				return TopshelfExitCode.AbnormalExit;
			}
			return TopshelfExitCode.Ok;
		}

		/// <summary>The end of standard input ends the reading, not the service.</summary>
		private void readCommands()
		{
			while (Console.In.ReadLine() is { } line)
			{
				if (int.TryParse(line.Trim(), out var command))
					custom(this, command);
				else if (line.Trim().Length > 0)
					HostLogger.Error($"Ignoring '{line.Trim()}': a custom command is a number");
			}
		}
	}
}

namespace Topshelf.Logging
{
	/// <summary>What the host itself has to say, on the console's error output.</summary>
	internal static class HostLogger
	{
		public static void Info(string message) => Console.Error.WriteLine("[Topshelf] " + message);
		public static void Error(string message) => Console.Error.WriteLine("[Topshelf] ERROR " + message);
	}
}
