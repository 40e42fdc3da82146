/*
 * Runs the supervisor as a Windows service. Main first sets up Serilog to write to the console and
 * to a daily log file under App_Data/logs. It then reads the shared configuration into the
 * LanlaRiaConfig singleton and reads the local appsettings.json for the version URL and the
 * ClientUpdates switch. When ClientUpdates is on, it starts the SignalR connection. Finally it
 * builds and runs a host whose only hosted service is Worker. Any exception thrown during startup
 * or while the host runs is logged as fatal, and the logger is flushed on every exit path.
 */
using System;
using System.IO;
using System.Reflection;
using Selrivo.Core.Application.Updates;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Settings;
using Selrivo.Core.RenviTiaGuard.Signalr;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Selrivo.Core.Guard
{
    public class Program
    {
        /// <summary>
        /// https://github.com/serilog/serilog-extensions-hosting
        /// Getting Started: https://github.com/serilog/serilog/wiki
        /// </summary>
        public static void Main(string[] args)
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var logPath = Path.Combine(baseDirectory, "App_Data", "logs", "log.txt");

            // Both sinks log Information and above, and Microsoft sources are raised to Warning.
            // The file rolls daily and keeps 90 files with a 1 GiB cap per file. Because
            // rollOnFileSizeLimit is false, Serilog stops writing to the file for the rest of that
            // day once the cap is hit, rather than starting a new file.
            Log.Logger = new LoggerConfiguration()
             .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
             .Enrich.With(new Serilog.Enrichers.ThreadIdEnricher())
             .Enrich.FromLogContext()
             .WriteTo.Console(
                 restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information,
                 outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u4}]<{ThreadId}> [{SourceContext:l}] {Message:lj}{NewLine}{Exception}",
                 theme: Serilog.Sinks.SystemConsole.Themes.AnsiConsoleTheme.Literate)
             .WriteTo.File(
                path: logPath,
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u4}]<{ThreadId}> [{SourceContext:l}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 90,            
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                rollOnFileSizeLimit: false)
           .CreateLogger();
            try
            {
                // The shared settings directory is used only when it holds an appsettings.json;
                // otherwise the executable's directory is the base path. MachineSettings.FilePath
                // is added after appsettings.json, and environment variables come last, so later
                // sources override earlier keys.
                var settingsDirectory = File.Exists(Path.Combine(InstallLayout.SharedSettingsDirectory, "appsettings.json"))
                    ? InstallLayout.SharedSettingsDirectory
                    : baseDirectory;
                IConfigurationRoot rootbuilder = new ConfigurationBuilder()
                    .SetBasePath(settingsDirectory)
                    .AddJsonFile("appsettings.json", optional: true)
                    .AddJsonFile(MachineSettings.FilePath, optional: true)
                    .AddEnvironmentVariables()
                    .Build();
                // The singleton is filled from this configuration before the host is built.
                var renvitia = SingletonPattern<LanlaRiaConfig>.Instance;
                renvitia.Load(rootbuilder);
                // This is a separate configuration that reads only the base-directory
                // appsettings.json and environment variables. VersionInfoUrl and ClientUpdates
                // therefore come from the local file even when the shared directory was chosen
                // above.
                var appsettings = new ConfigurationBuilder()
                    .SetBasePath(baseDirectory)
                    .AddJsonFile("appsettings.json", optional: true)
                    .AddEnvironmentVariables()
                    .Build();
                Updater.VersionInfoUrl = appsettings.GetValue<string>("AppSettings:VersionInfoUrl");
                // A missing key gives null, which falls back to true, the same default as
                // AppSettings.ClientUpdates.
                var clientUpdates = appsettings.GetValue<bool?>("AppSettings:ClientUpdates") ?? true;
                // Reading Instance forces the Lazy singleton to be built, and its constructor
                // starts connecting in the background. The ToString result is thrown away.
                if (clientUpdates)
                    _ = SignalRConnection.Instance.ToString();
                else
                    Log.Information("ClientUpdates desligado: o Guard sobe so' como supervisor do RenviTiaServer.");

                Log.Information("====================================================================");
                Log.Information($"Application Starts. Version: {Assembly.GetEntryAssembly()?.GetName().Version}");
                Log.Information($"Application Directory: {AppDomain.CurrentDomain.BaseDirectory}");
                // Run blocks until the host shuts down, so the finally block runs only after the
                // service stops.
                CreateHostBuilder(args).Build().Run();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Application terminated unexpectedly");
            }
            finally
            {
                Log.Information("====================================================================\r\n");
                Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// Adds the base-directory appsettings.json and environment variables again to the host's
        /// own configuration. It then binds the AppSettings section into
        /// IOptions&lt;AppSettings&gt;, which Worker receives. Worker's ClientUpdates comes from
        /// this binding, not from the value read in Main.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureAppConfiguration((hostContext, configuration) =>
                {
                    configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true);
                    configuration.AddEnvironmentVariables();
                })
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddHostedService<Worker>();
                    services.Configure<AppSettings>(hostContext.Configuration.GetSection("AppSettings"));
                });
    }
}
