/*
 * Starts the arm as a Windows service: it reads appsettings.json from the executable's folder into
 * an ArmConfiguration, builds the global Serilog logger, then hands control to Topshelf, which
 * parses switches, builds TheArmService and drives its start, stop and reload. The logger is
 * chosen from the raw arguments before Topshelf sees them. The --verbose and --service switches
 * are registered with Topshelf only so that it accepts them. The arm id from configuration names
 * the log folder, the HTTP log header and the installed service, and Topshelf's result becomes the
 * process exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Topshelf;
using Topshelf.Runtime;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Events;
using Misadex.IntegrationHub.Models;
using Serilog.Sinks.Http.HttpClients;

namespace Misadex.IntegrationHub.ArmService
{
    class Program
    {
        static void Main(string[] args)
        {
            // Configuration is read from the executable's folder rather than the working
            // directory, so appsettings.json is found however the process was started.
            var exeBaseDir = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName);
            Console.WriteLine("Parms: --dumpEnv (dump environment variables), --verbose (only when running in console, sets versbose mode), --service (uses normal logging even when running i console)");
            Console.WriteLine("Basedir :" + exeBaseDir);

            var builder = new ConfigurationBuilder()
                .SetBasePath(exeBaseDir!)
                .AddJsonFile("appsettings.json", optional: false);

            var config = builder.Build();

            var armConfiguration = new ArmConfiguration(config);
            
            var armLogPath = Path.Combine(armConfiguration.LogBaseDir, $"log-arm-{armConfiguration.ArmId}");

            var loggerConfiguration = new LoggerConfiguration();

            // Console-only verbose logging is used when the process starts interactively with no
            // arguments, or when --verbose appears anywhere; the match trims and ignores case, so
            // " --VERBOSE" counts. Any other argument, such as --service, falls through to full
            // logging even in a console.
            if ((args.Length == 0 && Environment.UserInteractive) || args.Any(p => p.ToLowerInvariant().Trim() == "--verbose"))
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
                // Every HTTP log request carries the arm id and the API key, joined by "||", in a
                // single header.
                httpClient.DefaultRequestHeaders.Add("X-API-Key", $"{armConfiguration.ArmId}||{armConfiguration.ApiKey}");
                var uri = new Uri(new Uri(armConfiguration.OrchestratorApiBaseUrl), "logs/log").ToString();
                // The HTTP sink sends up to 100 events every two seconds and queues at most 10 MB,
                // and it flushes pending batches when the logger closes. The file sink writes one
                // file per SourceContext value, or log-Default.txt when an event has none. Each
                // file rolls at 10 MB, and 20 files are retained.
                loggerConfiguration = loggerConfiguration
                    .MinimumLevel.Information()
                    .Enrich.FromLogContext()
                    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}")
                    .WriteTo.Http(
                        uri,
                        queueLimitBytes: 10 * 1024 * 1024, // 10 MB max queue
                        logEventLimitBytes: null,
                        logEventsInBatchLimit: 100,
                        batchSizeLimitBytes: null,
                        period: TimeSpan.FromSeconds(2),
                        flushOnClose: true,
                        textFormatter: new ArmLogFormatter(armConfiguration.ArmId),
                        batchFormatter: null,
                        restrictedToMinimumLevel: LogEventLevel.Verbose,
                        levelSwitch: null,
                        httpClient: new JsonHttpClient(httpClient),
                        configuration: null)
                    .WriteTo.Map("SourceContext", "Default", (name, wt) => wt.File(Path.Combine(armLogPath, $"log-{name}.txt"), outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 10 * 1024 * 1024, rollOnFileSizeLimit: true, retainedFileCountLimit: 20));
            }

            Log.Logger = loggerConfiguration.CreateLogger();
            // Messages written from Main are tagged ArmService, so in full logging mode they land
            // in log-ArmService.txt.
            var mainLogger = Log.ForContext("SourceContext", "ArmService");
            var thisAssembly = System.Reflection.Assembly.GetAssembly(typeof(Program));
            var thisAssemblyVersion = thisAssembly?.GetName().Version?.ToString() ?? "<Unknown version>";
            mainLogger.Information("Misadex.IntegrationHub.ArmService {Ver} is loading", thisAssemblyVersion);

            // Topshelf sets this during ApplyCommandLine, which runs before the service is
            // constructed, so the constructor sees the parsed value.
            var dumpEnv = false;

            var code = HostFactory.Run(x =>
            {
                // The empty handlers only stop Topshelf from rejecting switches that were already
                // handled when the logger was chosen.
                x.AddCommandLineSwitch("verbose", f => { });
                x.AddCommandLineSwitch("dumpEnv", f => dumpEnv = f);
                x.AddCommandLineSwitch("service", f => { });
                x.ApplyCommandLine();

                x.Service<TheArmService>(s =>
                {
                    s.ConstructUsing(name => new TheArmService(armConfiguration, dumpEnv, null));

                    // Topshelf calls these callbacks synchronously, so the asynchronous start and
                    // stop are waited on before returning.
                    s.WhenStarted(tc => tc.Start(false).Wait());
                    s.WhenStopped(tc => tc.Stop(false).Wait());

                    s.WhenCustomCommandReceived((service, _, customCommand) =>
                    {
                        // Custom control command 1 reloads the running service, and every other
                        // code is ignored.
                        if (customCommand == 1)
                        {
                            service.Reload().Wait();
                        }
                    });
                });

                x.RunAsNetworkService();

                x.StartAutomaticallyDelayed();

                // After a failure, the service control manager restarts the service after 300
                // seconds.
                x.EnableServiceRecovery((configurator) => configurator.RestartService(TimeSpan.FromSeconds(300)));

                x.SetDescription("Privorix Integration Hub Arm: " + armConfiguration.ArmId);
                x.SetDisplayName("Privorix Integration Hub Arm: " + armConfiguration.ArmId);
                x.SetServiceName("Misadex.IntegrationHub.Arm." + armConfiguration.ArmId);
            });

            // Topshelf's exit code enum is cast to its numeric value for the process exit code.
            Environment.ExitCode = (int)code;
        }
    }
}
