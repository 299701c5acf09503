/*
 * Runs one arm as a console process. It reads its flags, sets up a Serilog console logger, creates
 * the arm and picks its configuration, starts it, then carries out commands typed on standard
 * input until EXIT. The debug configuration is used only with no arguments in an interactive
 * session; otherwise configuration comes from environment variables. Exit codes: 0 for a clean
 * stop, -10 when stopping fails, -99 when any other exception escapes, and -1 when the arm reports
 * a terminating unhandled exception.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Serilog;

// ReSharper disable once CheckNamespace
namespace Misadex.IntegrationHub.Models.ArmImplementation
{
    /// <summary>
    /// Convenient main method wrapper for arms.
    /// </summary>
    public static class ArmEntryPoint<TArm> where TArm : IArm, new()
    {
        /// <summary>Main method that starts, runs and stops an arm.</summary>
        /// <param name="args">Command line arguments. With none, in an interactive session, the
        /// arm starts with its debug configuration; <c>--dumpenv</c> prints the environment.</param>
        /// <returns>The exit code.</returns>
        public static async Task<int> Main(string[] args)
        {
            try
            {
                Console.WriteLine($"Initializing arm...");

                // The flag is matched case-insensitively, and it only prints the environment;
                // startup goes on afterwards.
                if (args.Select(p => p.ToLowerInvariant()).Any(p => p == "--dumpenv"))
                {
                    Console.WriteLine($"Environment:");
                    var variables = Environment.GetEnvironmentVariables();
                    foreach (var key in variables.Keys)
                    {
                        Console.WriteLine("Key: {0}, Value: {1}", key, variables[key]);
                    }
                }
                
                // Set before the arm is created, so logging through Serilog's static Log from here
                // on goes to the console at Debug and above.
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Debug()
                    .Enrich.FromLogContext()
                    .WriteTo.Console()
                    .CreateLogger();

                var arm = new TArm();

                var config = new ArmStaticConfiguration();
                // Any argument at all, such as --arm=a1, selects environment configuration, as
                // does a non-interactive session like a service.
                if (args.Length == 0 && Environment.UserInteractive)
                {
                    Console.WriteLine($"!!! Starting in debug mode with debug configuration !!!");
                    config = arm.GetDebugConfiguration();
                }
                else
                {
                    config.LoadFromEnvironmentVariables();
                }
                
                // Subscribed before Start. A terminating exception flushes the log first, because
                // Environment.Exit ends the process without returning through Main.
                arm.UnhandledException += (_, eventArgs) =>
                {
                    Console.Error.WriteLine(eventArgs.ExceptionObject);
                    if (eventArgs.IsTerminating)
                    {
                        Log.CloseAndFlush();
                        Environment.Exit(-1);
                    }
                };

                await arm.Start(config);

                while (true)
                {
                    // Commands are case-insensitive. Closed input reads as an empty string, which,
                    // like any unknown command, matches no case and is ignored.
                    var command = (Console.ReadLine() ?? string.Empty).ToUpperInvariant();
                    switch (command)
                    {
                        case "RELOAD":
                            Console.WriteLine($"Arm {config.ArmId} reloading...");
                            await arm.Reload();
                            break;
                        case "STATS":
                        {
                            var stats = arm.ReportStats().Result;
                            // An empty or whitespace result counts as no stats reported.
                            Console.WriteLine(string.IsNullOrWhiteSpace(stats)
                                ? $"Stats not reported or not implemented in arm {config.ArmId}"
                                : $"[STATS]\r\n{stats}");
                        } break;
                        case "EXIT":
                            try
                            {
                                await arm.Stop();
                                Console.WriteLine($"Arm {config.ArmId} stopped gracefully");

                                return 0;
                            }
                            catch (Exception e)
                            {
                                await Console.Error.WriteLineAsync($"Error stopping Arm {config.ArmId}: {e}");
                                return -10;
                            }
                    }
                }
            }
            catch (Exception e)
            {
                // Guarded, so a failure while building this message cannot hide the original
                // exception, which is still printed below.
                try
                {
                    // For "--arm=a1" the id is the text after the last '=', here "a1"; a bare
                    // "--arm" has no '=' and yields "--arm" itself.
                    var armId = args.FirstOrDefault(p => p.StartsWith("--arm"));
                    armId = !string.IsNullOrEmpty(armId)
                        ? armId.Split('=', StringSplitOptions.None).LastOrDefault()
                        : "<unknown>";

                    await Console.Error.WriteLineAsync($"Unhandled error in main wrapper for arm {armId}");
                }
                catch (Exception ex)
                {
                    await Console.Error.WriteLineAsync($"Error determining arm id: {ex}");
                }

                Console.Error.WriteLine(e);
                return -99;
            }
        }
    }
}
