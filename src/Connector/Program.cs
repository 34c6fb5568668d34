/*
 * Creates the app storage directory, then builds and runs a host. The host loads two optional JSON
 * config files, logs to the Windows Event Log, and registers an HTTP client factory, a shared Sync
 * and the Worker background service.
 */
using System.IO;
using velveLin.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;

namespace velveLin.Connector
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Directory.CreateDirectory(SyncExtensions.AppStorage);
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration(
                    config =>
                    {
                        // Both files are optional and reload on change. The user file is added
                        // second, so its keys override the app file.
                        config.AddJsonFile(SyncExtensions.AppConfigFile, true, true);
                        config.AddJsonFile(SyncExtensions.UserConfigFile, true, true);
                    })
                .ConfigureLogging(options => options.AddFilter<EventLogLoggerProvider>(level => level >= LogLevel.Debug))
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddHttpClient();
                    services
                        .AddHostedService<Worker>()
                        .Configure<EventLogSettings>(
                            config =>
                            {
                                config.LogName = "velveLin";
                                config.SourceName = "Dashboard Connector";
                            });
                    // Singleton, so the worker reuses one Sync for every scheduled run.
                    services.AddSingleton<Sync>();
                });
    }
}
