using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Restaurant.Contracts;

namespace Restaurant.Service.Backup
{
    /// <summary>
    /// Automatic daily backup. It wakes every 30 seconds and checks ONE question:
    ///     "Has the most recent daily slot arrived, and is there an automatic backup at or after it?"
    /// That is the entire logic. No sleep-until-time, no drift, no missed day, no duplicate day.
    /// </summary>
    public sealed class BackupScheduler : BackgroundService
    {
        private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(1);
        private readonly BackupEngine _engine;
        private readonly ILogger<BackupScheduler> _log;
        private readonly TimeSpan _interval;
        private readonly TimeSpan _startDelay;
        private readonly bool _enabled;

        public BackupScheduler(BackupEngine engine, IConfiguration config, ILogger<BackupScheduler> log)
        {
            _engine = engine;
            _log = log;
            // The defaults are a 30-second tick, a 90-second wait after start, and the scheduler
            // enabled.
            _interval   = TimeSpan.FromSeconds(config.GetValue("Backup:SchedulerSeconds", 30));
            _startDelay = TimeSpan.FromSeconds(config.GetValue("Backup:SchedulerStartDelaySeconds", 90));
            _enabled    = config.GetValue("Backup:Scheduler", true);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            if (!_enabled)
            {
                _log.LogWarning("Automatic backup scheduler disabled by configuration (Backup:Scheduler=false)");
                return;
            }

            // A stop requested during the start delay ends the service without running a single
            // check.
            try { await Task.Delay(_startDelay, stoppingToken); } catch (OperationCanceledException) { return; }

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Settings are reloaded on every tick, so a saved change takes effect without
                    // a restart.
                    var settings = _engine.Store.LoadSettings();
                    var now = DateTime.Now;

                    // Only the 200 newest history entries are read. IsDue looks only at entries
                    // since the last slot.
                    if (settings.AutoEnabled && IsDue(settings, _engine.Store.ReadHistory(200), now))
                    {
                        _log.LogInformation("Automatic backup starting");
                        var result = _engine.Create("Automatic", "automatic");
                        if (result.Success)
                            _log.LogInformation("Automatic backup done: {File}", result.Backup?.FileName);
                        // a failure retries only after the 1-hour penalty, never instantly
                    }
                }
                catch (Exception ex)
                {
                    // Logging and continuing keeps one failing tick from stopping all later
                    // automatic backups.
                    _log.LogError(ex, "Automatic backup scheduler error");
                }

                try { await Task.Delay(_interval, stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>Most recent daily slot <= now.</summary>
        public static DateTime LastSlot(BackupSettings s, DateTime now)
        {
            // DailyTime must match hh:mm, otherwise ParseExact throws. For example, at 23:30 with
            // now at 10:00, today's slot is later than now, so the slot becomes yesterday at
            // 23:30.
            var t = TimeSpan.ParseExact(s.DailyTime, "hh\\:mm", null);
            var slot = now.Date + t;
            return slot <= now ? slot : slot.AddDays(-1);
        }

        public static bool IsDue(BackupSettings s, IReadOnlyList<BackupHistoryItem> historyNewestFirst, DateTime now)
        {
            var slot = LastSlot(s, now);
            var auto = historyNewestFirst.Where(h => h.Operation == "Backup" && h.Kind == "Automatic").ToList();

            // already backed up at/after the most recent slot -> nothing to do
            if (auto.Any(h => h.Success && h.Time >= slot)) return false;

            // no failure since the slot -> due now
            var lastFailure = auto.FirstOrDefault(h => !h.Success);
            if (lastFailure == null || lastFailure.Time < slot) return true;

            // a failure since the slot -> wait 1 hour, then retry
            return now - lastFailure.Time >= RetryAfterFailure;
        }

        /// <summary>Next due time. If due now, it is now.</summary>
        public static DateTime NextRun(BackupSettings s, IReadOnlyList<BackupHistoryItem> historyNewestFirst, DateTime now)
        {
            if (IsDue(s, historyNewestFirst, now)) return now;          // due -> next backup is now

            var slot = LastSlot(s, now);
            var auto = historyNewestFirst.Where(h => h.Operation == "Backup" && h.Kind == "Automatic").ToList();
            if (auto.Any(h => h.Success && h.Time >= slot))
                return slot.AddDays(1);                                 // already backed up today -> tomorrow's slot
            // This line is reached only when a failure since the slot is under an hour old, so
            // First always finds a match here.
            return auto.First(h => !h.Success).Time + RetryAfterFailure; // retry after failure
        }
    }
}
