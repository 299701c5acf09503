/*
 * Starts one pool's arm as a Windows service under Topshelf, after logging has been set up. It
 * reads the required appsettings.json beside the executable into a PolyArmConfiguration whose pool
 * id names the log folder, HTTP credentials and service identity. Serilog logs verbosely to the
 * console only on an interactive run without arguments; otherwise it also batches events over HTTP
 * and writes rolling files. Topshelf then builds PolyArmService, blocking on Initialize, StartAll,
 * Stop and ReloadAll, and the host's exit code becomes the process exit code.
 */
using System.Diagnostics;
using System.Reflection;
using Misadex.IntegrationHub.Models;
using Serilog;
using Serilog.Debugging;
using Serilog.Sinks.Http.HttpClients;
using Topshelf;
using Microsoft.Extensions.Configuration;

namespace Misadex.IntegrationHub.PolyArmService;

internal class Program
{
    private static void Main(string[] args)
    {
        // The folder comes from the executable's path rather than the working directory, so the
        // settings file is found however the process was launched.
        var basedir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)!;     
        Console.WriteLine("Basedir :" + basedir);

        // With optional set to false, a missing settings file throws here, before any logger
        // exists.
        var config = new ConfigurationBuilder().SetBasePath(basedir).AddJsonFile("appsettings.json", optional: false).Build();
        
        var armConfig = new PolyArmConfiguration(config);
        // For example, pool id "A1" gives the folder log-arm-A1 under LogBaseDir.
        var logPath = Path.Combine(armConfig.LogBaseDir, $"log-arm-{armConfig.PoolId}");
        Console.WriteLine($"Log path: {logPath}");

        // Get logging going
        var loggerConfiguration = new LoggerConfiguration();
        // Any command-line argument, including a Topshelf verb, selects the full set of sinks
        // below.
        if (args.Length == 0 && Environment.UserInteractive)
        {
            Console.WriteLine("Only logging to local console. Level set to Verbose");
            loggerConfiguration = loggerConfiguration
                .MinimumLevel.Verbose()
                .Enrich.FromLogContext()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}");
        }
        else
        {
            Console.WriteLine("Logging to local console, files and http. Level set to Information");
            var httpClient = new HttpClient();
            // The header value joins the pool id and API key with "||".
            httpClient.DefaultRequestHeaders.Add("X-API-Key", $"{armConfig.PoolId}||{armConfig.PoolApiKey}");
            var logUrl = new Uri(new Uri(armConfig.OrchestratorApiBaseUrl), "logs/log").ToString();
            loggerConfiguration = loggerConfiguration
                .MinimumLevel.Information()
                .Enrich.FromLogContext()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.Http(logUrl, queueLimitBytes: 10*1024*1024, logEventsInBatchLimit: 100, period: TimeSpan.FromSeconds(2), httpClient: new JsonHttpClient(httpClient), textFormatter: new ArmLogFormatter())
                .WriteTo.Map("SourceContext", "Default", (name, wt) => wt.File(
                    Path.Combine(logPath, $"pool-{name}.txt"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 10*1024*1024,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 20));
        }

        // Sink failures such as rejected HTTP posts are reported on standard error.
        SelfLog.Enable(Console.Error);
        Log.Logger = loggerConfiguration.CreateLogger();
        Log.ForContext("SourceContext", "PolyArmService").ForContext("ArmId", armConfig.PoolId)
            .Information("Misadex.IntegrationHub.PolyArmService {Ver} is loading",  
                Assembly.GetAssembly(typeof(Program))?.GetName().Version?.ToString() ?? "<Unknown version>");        
        
        // The switch callback sets this during ApplyCommandLine, before the constructor lambda
        // reads it.
        var dumpEnv = false; 
        var exitCode = HostFactory.Run(x =>
        {
            x.AddCommandLineSwitch("dumpEnv", f => dumpEnv = f);
            // These switches are registered only so Topshelf accepts them; their values are
            // ignored.
            x.AddCommandLineSwitch("verbose", f => { });
            x.AddCommandLineSwitch("service", f => { });
            x.ApplyCommandLine();
            x.Service<PolyArmService>(s =>
            {
                s.ConstructUsing(name => 
                {
                    var service = new PolyArmService(armConfig, dumpEnv);
                    service.Initialize().Wait();
                    return service;
                });
                s.WhenStarted(tc => tc.StartAll().Wait());
                s.WhenStopped(tc => tc.Stop().Wait());
                s.WhenCustomCommandReceived((service, control, customCommand) =>
                {
                    // Other custom command numbers are ignored.
                    if (customCommand == 1)
                    {
                        service.ReloadAll().Wait();
                    }
                });
            });   
            x.RunAsNetworkService();

            x.StartAutomaticallyDelayed();
            x.EnableServiceRecovery(configurator => { configurator.RestartService(TimeSpan.FromMinutes(5)); });

            x.SetDescription("Privorix Integration Hub PolyArm: " + armConfig.PoolId);
            x.SetDisplayName("Privorix Integration Hub PolyArm: " + armConfig.PoolId);
            // The pool id in the name lets several pools be installed side by side.
            x.SetServiceName($"Misadex.IntegrationHub.PolyArm.{armConfig.PoolId}");
        });

        // Exit with code - this will be passed on to the OS. Other programs and batch files can see this
        Environment.ExitCode = (int)exitCode;
    }
}
