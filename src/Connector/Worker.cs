using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Cronos;
using velveLin.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace velveLin.Connector
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private readonly IHttpClientFactory _clientFactory;
        private readonly IConfiguration _config;
        private readonly Sync _sync;

        public Worker(ILogger<Worker> logger, IHttpClientFactory clientFactory, IConfiguration configuration, Sync sync)
        {
            _logger = logger;
            _clientFactory = clientFactory;
            _config = configuration;
            _sync = sync;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // The earliest of all given schedules wins, so in a Debug build the one-minute debug
                // schedule makes syncs run every minute; otherwise they run daily.
#if DEBUG
                var next = GetNextOccurance(DateHelpers.DailyCronExpression, DateHelpers.DebugCronExpression);
#else
                var next = GetNextOccurance(DateHelpers.DailyCronExpression);
#endif
                _logger.LogInformation("Next scheduled sync at {time}", next);

                if (next.HasValue)
                {
                    // Casting to int limits a single wait to about 24.8 days, which is fine for
                    // daily or shorter schedules.
                    var delay = (int)(next.Value - DateTimeOffset.Now).TotalMilliseconds;
                    if (delay > 0)
                        await Task.Delay(delay, stoppingToken);

                    // Task.Delay throws on cancellation, so this check only matters when no wait
                    // happened.
                    if (!stoppingToken.IsCancellationRequested)
                        await SyncReportsAsync();
                }
                else
                {
                    _logger.LogWarning("No schedule found");
                    Debug.Fail("No schedule found");
                    // Not tied to the stopping token, so shutdown can wait up to an hour here.
                    await Task.Delay(TimeSpan.FromHours(1));
                }
            }
        }

        private async Task SyncReportsAsync()
        {
            // Any failure is logged and swallowed so the loop keeps running; a failing company
            // is logged on its own and the companies after it are still synced.
            try
            {
                // Get returns null when the Companies section is missing, which ends up in the
                // catch below.
                foreach (var company in _config.GetSection("Companies").Get<Company[]>())
                    try
                    {
                        await _sync.SyncReportsAsync(company.FileName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error while getting data");
                    }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while getting data");
            }
        }

        private static DateTimeOffset? GetNextOccurance(params string[] cronExpressions)
        {
            var list = new List<DateTimeOffset?>(cronExpressions.Length);
            foreach (var expression in cronExpressions)
            {
                var cron = CronExpression.Parse(expression);
                list.Add(cron.GetNextOccurrence(DateTimeOffset.Now, TimeZoneInfo.Local));
            }

            // Min skips nulls and returns null only when every expression has no next occurrence.
            return list.Min();
        }
    }
}
