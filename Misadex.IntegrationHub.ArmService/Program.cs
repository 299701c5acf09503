/*
 * Starts the arm service in one of two roles, picked by whether the arguments parse as host
 * arguments. Without them the process is the launcher: it reads appsettings.json, sets up Serilog
 * and runs a Topshelf service whose HostLauncher is given the installed exe path and the flags to
 * pass on. With them the process is the host: it builds the self-update pieces and TheArmService,
 * then blocks in a HostShell loop until that loop returns an exit code. Both roles share the
 * configuration and logger setup, which is tagged by role.
 */
using Misadex.IntegrationHub.ArmService.SelfUpdate;
using Misadex.IntegrationHub.Models;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Events;
using Topshelf;
using Topshelf.Logging;
using System.Diagnostics;
using System.Reflection;
using System.Runtime;

namespace Misadex.IntegrationHub.ArmService;

class Program
{
    /// <summary>
    /// Shared by the launcher options, HostFolders lookups and the updater, so all of them resolve
    /// the same product.
    /// </summary>
    private const string productName = "Misadex.IntegrationHub.ArmService";

    static void Main(string[] args)
    {
        var exePath = Process.GetCurrentProcess().MainModule.FileName;
        var exeDir = Path.GetDirectoryName(exePath);

        // A null result marks this process as the launcher, and every later role check tests
        // hostArgs for null.
        var hostArgs = HostArguments.TryParse(args);
        // When the host is given an install directory, appsettings.json is read from there instead
        // of from the running exe's folder.
        var baseDir = hostArgs?.InstallDir ?? exeDir;

        Console.WriteLine("Parms: --dumpEnv (dump environment variables), --verbose (only when running in console, sets versbose mode), --service (uses normal logging even when running i console)" );
        Console.WriteLine("Basedir :" + baseDir);

        var config = new ConfigurationBuilder()
            .SetBasePath(baseDir)
            .AddJsonFile("appsettings.json", false)
            .Build();

        var armConfiguration = new ArmConfiguration(config);

        // One folder per arm, so arms that share LogBaseDir keep separate files.
        var logPath = Path.Combine(armConfiguration.LogBaseDir, "log-arm-" + armConfiguration.ArmId);

        var loggerConfig = new LoggerConfiguration();
        // The host's own Verbose flag wins when present. Otherwise, since && binds before ||,
        // verbose is on for an interactive run with no arguments or when any argument trims and
        // lowercases to --verbose. A service start with no arguments is not interactive, so it
        // gets Information.
        var verbose = hostArgs?.Verbose
                      ?? (args.Length == 0 && Environment.UserInteractive
                          || args.Any(p => p.ToLowerInvariant().Trim() == "--verbose"));

        if (verbose)
        {
            Console.WriteLine("Only logging to local console. Level set to Verbose");

            // In verbose mode only the console sink is configured, with no file or HTTP output.
            loggerConfig = loggerConfig
                .MinimumLevel.Verbose()
                .Enrich.FromLogContext()
                .WriteTo.Console(LogEventLevel.Verbose,
                    "[{Timestamp:HH:mm:ss} {Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}");
        }
        else
        {
            Console.WriteLine("Logging to local console, files and http. Level set to Information");

            var httpClient = new HttpClient();
            // The key header carries the arm id and API key joined by "||".
            httpClient.DefaultRequestHeaders.Add("X-API-Key",
                armConfiguration.ArmId + "||" + armConfiguration.ApiKey);
            var url = new Uri(new Uri(armConfiguration.OrchestratorApiBaseUrl), "logs/log").ToString();
            // The HTTP sink buffers up to 10 MiB and posts at most 100 events every 2 seconds. Map
            // writes one file per SourceContext, using "Default" when none is set; files roll at
            // 10 MiB, 20 are kept, and shared access is on only in the launcher.
            loggerConfig = loggerConfig.MinimumLevel.Information()
                .Enrich.FromLogContext()
                .WriteTo.Console(LogEventLevel.Verbose,
                    "[{Timestamp:HH:mm:ss} {Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.Http(url,
                    queueLimitBytes: 1048576 * 10,
                    logEventsInBatchLimit: 100,
                    period: TimeSpan.FromSeconds(2),
                    httpClient: new Serilog.Sinks.Http.HttpClients.JsonHttpClient(httpClient),
                    textFormatter: new ArmLogFormatter(armConfiguration.ArmId))
                .WriteTo.Map("SourceContext", "Default",
                    (name, wt) => wt
                        .File(Path.Combine(logPath, "log-" + name + ".txt"),
                            outputTemplate:
                            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                            fileSizeLimitBytes: 1048576 * 10,
                            shared: hostArgs is null,
                            rollOnFileSizeLimit: true,
                            retainedFileCountLimit: 20
                        )
                );
        }

        Log.Logger = loggerConfig.CreateLogger();
        // This context routes the role's entries to log-Launcher.txt or log-ArmService.txt in the
        // arm's log folder.
        var log = Log.ForContext("SourceContext", hostArgs is null ? "Launcher" : "ArmService", false);
        var versionString = Assembly.GetAssembly(typeof(Program))?.GetName().Version?.ToString() ??
                            "<Unknown version>";

        log.Information("Misadex.IntegrationHub.ArmService {Ver} is loading as the {Role}", versionString,
            hostArgs is null ? "launcher" : "host");

        // The host returns here, so Topshelf only ever runs in the launcher.
        if (hostArgs is not null)
        {
            RunHost(armConfiguration, hostArgs, log);
            return;
        }

        var dumpEnv = false;

        var exitCode = HostFactory.Run(x =>
        {
            // The switches are registered so Topshelf accepts them; verbose and service were
            // already read above, and only dumpEnv is captured.
            x.AddCommandLineSwitch("verbose", f => { });
            x.AddCommandLineSwitch("dumpEnv", f => { dumpEnv = f; });
            x.AddCommandLineSwitch("service", f => { });
            x.ApplyCommandLine();

            x.Service<HostLauncher>(s =>
            {
                // The factory runs after ApplyCommandLine, so PassOn sees the parsed dumpEnv
                // value.
                s.ConstructUsing(name => new HostLauncher(new LauncherOptions
                    {
                        ProductName = productName,
                        InstalledExe = exePath,
                        Folders = HostFolders.For(productName, armConfiguration.ArmId),
                        PassOn =
                        [
                            .. verbose ? new[] { "--verbose" } : Array.Empty<string>(),
                            .. dumpEnv ? new[] { "--dumpEnv" } : Array.Empty<string>()
                        ],
                        RestartDelay = TimeSpan.FromSeconds(armConfiguration.SecondsBeforeRestartingFailedArm),
                        StopTimeout = TimeSpan.FromSeconds(armConfiguration.AssemblyExitTimeoutSeconds + 30)
                    },
                    new JobHostProcessStarter(log), log));
                s.WhenStarted(launcher => launcher.Start());
                s.WhenStopped(launcher => launcher.Stop());
                s.WhenCustomCommandReceived((launcher, c, customCommand) =>
                {
                    // Only custom command 1 triggers a reload; other codes are ignored.
                    if (customCommand == 1) launcher.Reload();
                });
            });

            x.SetStopTimeout(TimeSpan.FromSeconds(armConfiguration.AssemblyExitTimeoutSeconds + 60));
            x.RunAsNetworkService();
            x.StartAutomaticallyDelayed();
            x.EnableServiceRecovery(r => r.RestartService(TimeSpan.FromMinutes(5)));
            x.SetDescription("Privorix Integration Hub Arm: " + armConfiguration.ArmId);
            x.SetDisplayName("Privorix Integration Hub Arm: " + armConfiguration.ArmId);
            x.SetServiceName("Misadex.IntegrationHub.Arm." + armConfiguration.ArmId);
        });

        Environment.ExitCode = (int)exitCode;
    }

    private static void RunHost(ArmConfiguration config, HostArguments hostArgs, Serilog.ILogger logger)
    {
        HostCrashLog.Install(logger);
        // Prefers the version found for the running exe, then the assembly version, then 0.0.
        var exeVersion = HostFolders.ExeVersion(Environment.ProcessPath ?? "", productName)
            ?? (typeof(Program).Assembly.GetName().Version ?? new Version(0, 0));
        // Without a state directory there are no folders, so the updater is null as well.
        var folders = hostArgs.StateDir is null ? null : new HostFolders(hostArgs.StateDir);
        var console = new HostShell();

        using var http = HostSelfUpdate.CreateClient(config.OrchestratorApiBaseUrl, config.ArmId, config.ApiKey);
        var updater = folders is null ? null : new HostUpdater(productName, "/arm", folders, exeVersion, http,
            // A fresh Read each call, so a change to the lock file takes effect while the host runs.
            () => SelfUpdate.UpdateLock.Read(SelfUpdate.UpdateLock.FilePath),
            logger);

        var service = new TheArmService(config, hostArgs.DumpEnv,
            console: null,
            selfUpdate: new HostSelfUpdate(folders, updater, console, exeVersion, logger));
        int code;

        try
        {
            // Blocks on the shell loop, which reads from Console.In; any exception is logged as
            // fatal and becomes exit code 1.
            code = console.RunAsync(() => service.Start(), () => service.Stop(), () => service.Reload(),
                Console.In, logger).GetAwaiter().GetResult();
        }
        
        catch (Exception ex)
        {
            logger.Fatal(ex, "The host failed");
            code = 1;
        }

        // Reached on success and on failure alike, with whichever code was set.
        HostCrashLog.Exit(code);
    }

    public Program()
    {
    }
}
