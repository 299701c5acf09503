/*
 * Runs in one of two roles, chosen by whether HostArguments.TryParse finds host arguments. Without
 * them, the process is a Topshelf-managed launcher that starts, stops and reloads a HostLauncher,
 * which runs a child process. With them, it is that child, and it runs PolyArmService directly
 * under HostShell with a self-updater. Both roles first load appsettings.json and build the
 * Serilog logger from PolyArmConfiguration, so a configuration failure happens before any logging
 * exists. The launcher's verbose and dumpEnv choices reach the child through PassOn.
 */
using System.Diagnostics;
using System.Reflection;

using Misadex.IntegrationHub.ArmService;
using Misadex.IntegrationHub.ArmService.SelfUpdate;
using Misadex.IntegrationHub.Models;

using Microsoft.Extensions.Configuration;

using Polly;

using Serilog;

using Topshelf;
using Topshelf.Runtime;

namespace Misadex.IntegrationHub.PolyArmService;

internal class Program
{
    /// <summary>
    /// Shared by the launcher options, HostFolders, the version lookup and HostUpdater, so every
    /// component derives its folders and identity from the same name.
    /// </summary>
    private const string productName = "Misadex.IntegrationHub.PolyArmService";

    private static void Main(string[] args)
    {
        // MainModule can be null, which leaves exePath null; it is passed on with a null-forgiving
        // operator as the launcher's InstalledExe.
        string? exePath = Process.GetCurrentProcess().MainModule?.FileName;
        string? localDir = Path.GetDirectoryName(exePath);

        // The launcher (current exe) parses Topshelf's passThroughArgs on
        // restarts: --install-dir for config discovery, --verbose for log format.
        // Null in the bootstrap run.
        HostArguments? hostArgs = HostArguments.TryParse(args);
        // The host child takes its directory from --install-dir, and the launcher uses the exe's own
        // directory. appsettings.json must exist there, or Build throws.
        string baseDir = hostArgs?.InstallDir ?? localDir!;

        Console.WriteLine("Basedir :" + baseDir);
        IConfiguration configurationRoot = new ConfigurationBuilder().SetBasePath(baseDir)
            .AddJsonFile("appsettings.json", optional: false)
            .Build();

        PolyArmConfiguration config = new(configurationRoot);

        // Each pool gets its own log directory; for example, PoolId "east" gives
        // LogBaseDir/log-arm-east.
        string logPath = Path.Combine(config.LogBaseDir, $"log-arm-{config.PoolId}");
        Console.WriteLine("Log path: " + logPath);

        LoggerConfiguration loggerConfig = new();
        // The child uses its parsed flag. The launcher defaults to verbose only when started
        // interactively with no arguments, so a Topshelf command such as "install" (one argument)
        // logs at Information.
        bool verbose = hostArgs?.Verbose ?? (args.Length == 0 && Environment.UserInteractive);
        if (verbose)
        {
            Console.WriteLine("Only logging to local console. Level set to Verbose");
            loggerConfig = loggerConfig
                .MinimumLevel.Verbose()
                .Enrich.FromLogContext()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}");
        }
        else
        {
            Console.WriteLine("Logging to local console, files and http. Level set to Information");

            HttpClient httpClient = new();
            // The orchestrator identifies the pool from a single header value that joins PoolId
            // and the key with "||".
            httpClient.DefaultRequestHeaders.Add("X-API-Key", config.PoolId + "||" + config.PoolApiKey);

            string logUrl = new Uri(new Uri(config.OrchestratorApiBaseUrl), "logs/log").ToString();

            // The HTTP sink buffers up to 10 MB and sends at most 100 events every 2 seconds, and
            // flushOnClose sends what remains when the logger closes.
            loggerConfig = loggerConfig
                .MinimumLevel.Information()
                .Enrich.FromLogContext()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.Http(
                    requestUri: logUrl,
                    queueLimitBytes: 10 * 1024 * 1024,
                    logEventsInBatchLimit: 100,
                    period: TimeSpan.FromSeconds(2),
                    httpClient: new Serilog.Sinks.Http.HttpClients.JsonHttpClient(httpClient),
                    flushOnClose: true,
                    textFormatter: new ArmLogFormatter())
                .WriteTo.Map<string>("SourceContext", "Default", (name, wt) =>
                {
                    // Each SourceContext value gets its own file, for example "Launcher" writes
                    // pool-Launcher.txt and events without the property go to pool-Default.txt.
                    // Shared file mode is enabled only in the launcher role.
                    wt.File(
                        path: Path.Combine(logPath, $"pool-{name}.txt"),
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 10 * 1024 * 1024, // Limit files to 10MB
                        retainedFileCountLimit: 20, // Maximum of 20 log files
                        rollOnFileSizeLimit: true,
                        shared: hostArgs == null);
                });
        }

        // Self log for any error logging between log operations
        Serilog.Debugging.SelfLog.Enable(Console.Error);

        Log.Logger = loggerConfig.CreateLogger();
        ILogger logger = Log.ForContext("SourceContext", hostArgs == null ? "Launcher" : "PolyArmService").ForContext("ArmId", config.PoolId);

        // Falls back to a placeholder text when the assembly or its version cannot be read; it is
        // only used in the log line.
        string appVersionStr = Assembly.GetAssembly(typeof(Program))?.GetName().Version?.ToString() ?? "<Unknown version>";
        logger.Information("Misadex.IntegrationHub.PolyArmService {Ver} is loading as the {Role}", appVersionStr,
            hostArgs == null ? "launcher" : "host");

        // The host child: runs PolyArmService directly under HostShell and
        // the updater client; no Topshelf needed on the re-invocation.
        if (hostArgs != null)
        {
            // The child never reaches HostFactory.Run below, so Topshelf only ever manages the
            // launcher.
            runHost(config, hostArgs, logger);
            return;
        }

        bool dumpEnv = false;
        // Topshelf's exit code enum is cast to int and becomes the process exit code at the end of
        // Main.
        int rc = (int)HostFactory.Run(x =>
        {
            // Consume the switches PolyArm itself understands so Topshelf
            // does not reject them.
            x.AddCommandLineSwitch("dumpEnv", f => dumpEnv = f);
            x.AddCommandLineSwitch("verbose", f => { });
            x.AddCommandLineSwitch("service", f => { });
            x.ApplyCommandLine();

            x.Service<HostLauncher>(s =>
            {
                s.ConstructUsing(name =>
                {
                    // Null entries are filtered out by OfType<string>; for example, verbose true
                    // and dumpEnv false gives just ["--verbose"].
                    LauncherOptions options = new()
                    {
                        ProductName = productName,
                        InstalledExe = exePath!,
                        Folders = HostFolders.For(productName, config.PoolId),
                        // Topshelf appends its own framework arguments after
                        // these, so they cannot reach this Main again.
                        PassOn = new[] { verbose ? "--verbose" : null, dumpEnv ? "--dumpEnv" : null }.OfType<string>().ToArray(),
                        RestartDelay = TimeSpan.FromSeconds(config.SecondsBeforeRestartingFailedArm),
                        StopTimeout = TimeSpan.FromSeconds(config.AssemblyExitTimeoutSeconds + 30),
                    };
                    return new HostLauncher(options, new JobHostProcessStarter(logger), logger);
                });

                s.WhenStarted(launcher => launcher.Start());
                s.WhenStopped(launcher => launcher.Stop());
                s.WhenCustomCommandReceived((launcher, _, customCommand) =>
                {
                    // Custom command 1 triggers a reload; any other code is ignored.
                    if (customCommand == 1)
                    {
                        launcher.Reload();
                    }
                });
            });

            x.SetStopTimeout(TimeSpan.FromSeconds(config.AssemblyExitTimeoutSeconds + 60));
            x.RunAsNetworkService();

            x.StartAutomaticallyDelayed();
            x.EnableServiceRecovery(configurator =>
            {
                // After a failure, service recovery restarts the service once 300 seconds have
                // passed.
                configurator.RestartService(TimeSpan.FromSeconds(300));
            });
            x.SetDescription("Privorix Integration Hub PolyArm: " + config.PoolId);
            x.SetDisplayName("Privorix Integration Hub PolyArm: " + config.PoolId);
            // Including PoolId in the service name lets several pools be installed side by side as
            // separate services.
            x.SetServiceName("Misadex.IntegrationHub.PolyArm." + config.PoolId);
        });

        Environment.ExitCode = rc;
    }

    /// <summary>
    /// The host topology: PolyArmService runs directly under
    /// <see cref="HostShell"/> together with the updater.
    /// </summary>
    private static void runHost(PolyArmConfiguration config, HostArguments hostArgs, ILogger logger)
    {
        // Called first in the host, so it is in place before the version lookup, the updater and
        // the service are built.
        HostCrashLog.Install(logger);

        string bootstrap = Environment.ProcessPath ?? "";
        // Prefers the version read from the running executable, then the assembly version, then
        // 0.0, so version is never null.
        Version version = HostFolders.ExeVersion(bootstrap, productName)
            ?? typeof(Program).Assembly.GetName().Version ?? new Version(0, 0);

        // Without --state-dir there are no folders, so the updater is null and HostSelfUpdate is
        // given null folders and updater.
        HostFolders? folders = hostArgs.StateDir == null ? null : new HostFolders(hostArgs.StateDir);
        HostShell shell = new();
        using HttpClient http = HostSelfUpdate.CreateClient(config.OrchestratorApiBaseUrl,
            config.PoolId, config.PoolApiKey);

        HostUpdater? updater = folders is null
            ? null
            : new HostUpdater(productName, "/polyarm", folders, version, http, () => UpdateLock.Read(UpdateLock.FilePath), logger);

        PolyArmService service = new PolyArmService(config,
            dumpEnv: hostArgs.DumpEnv,
            selfUpdate: new HostSelfUpdate(folders, updater, shell, version, logger));

        int exitCode;
        try
        {
            // RunAsync receives the start, stop and reload delegates plus Console.In. Start
            // initializes and then starts everything in order, and Main blocks on the result
            // because it is synchronous.
            exitCode = shell.RunAsync(
                async () =>
                {
                    await service.Initialize(assembliesOnly: false);
                    await service.StartAll(assembliesOnly: false);
                },
                () => service.Stop(),
                () => service.ReloadAll(),
                Console.In,
                logger).GetAwaiter().GetResult();
        }
        catch (Exception fatal)
        {
            // Any exception escaping the shell, including one from Initialize or StartAll, is
            // logged and turned into exit code 1.
            logger.Fatal(fatal, "The host failed");
            exitCode = 1;
        }
        // Receives either the shell's own exit code or 1 from the catch above.
        HostCrashLog.Exit(exitCode);
    }
}
