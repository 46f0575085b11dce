/*
 * Schedules a background update check at most once per process, throttled by a UTC timestamp file
 * under the user's roaming application data folder. StartUpdateCheck claims a static flag
 * atomically, consults the stamp, rewrites it, then runs the check on the thread pool with a
 * timeout. A positive result is sent back through the dispatcher captured at start to open a
 * modeless window. Each stage swallows exceptions, so a failure simply means no prompt appears.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using BatchLayoutGeneratorPro.Abstractions;
using BatchLayoutGeneratorPro.Views;
namespace App.Licensing
{
    /// <summary>
    /// Background update check with a once-per-interval throttle.
    /// </summary>
    public static class UpdateChecker
    {
        /// <summary>
        /// Interval in hours between checks; the throttle test in ShouldCheckForUpdates compares
        /// against this constant.
        /// </summary>
        public const int CheckIntervalHours = 24;
        /// <summary>
        /// Milliseconds the background task waits for the manifest check; past this, the result is
        /// ignored, although the check task itself is not cancelled.
        /// </summary>
        private const int UpdateCheckTimeoutMs = 5000;
        /// <summary>
        /// Starts at 0, is set to 1 by the first StartUpdateCheck call and is never reset, so later
        /// calls return at once.
        /// </summary>
        private static int _updateCheckStarted;
        
        public static void StartUpdateCheck()
        {
            // Fire-and-forget update check on a background thread so plugin init
            // never blocks AutoCAD. Respects a 24h throttle stored under
            // %AppData%\BatchLayoutGeneratorPro\update_check.stamp.
            try
            {
                // Exchange returns the previous value, so only one caller ever sees 0, even when
                // two threads race.
                if (Interlocked.Exchange(ref _updateCheckStarted, 1) != 0)
                {
                    return;
                }

                if (!ShouldCheckForUpdates())
                {
                    return;
                }

                // The stamp is written before the check runs, so a failed or timed-out check still
                // counts toward the interval.
                MarkCheckStarted();

                // Captured on the calling thread, because inside Task.Run CurrentDispatcher would
                // refer to a pool thread instead.
                var uiDispatcher = Dispatcher.CurrentDispatcher;
                _ = Task.Run(() => CheckForUpdatesAndNotifyAsync(uiDispatcher));
            }
            catch
            {
                // Never let update-check scheduling break plugin load.
            }
        }

        private static async Task CheckForUpdatesAndNotifyAsync(Dispatcher uiDispatcher)
        {
            try
            {
                var checkTask = new ManifestUpdateChecker(null).CheckAsync();
                // WhenAny completes with whichever task finishes first; a check taking 7 s loses
                // to the 5000 ms delay and is dropped.
                var completed = await Task.WhenAny(checkTask, Task.Delay(UpdateCheckTimeoutMs)).ConfigureAwait(false);

                if (!ReferenceEquals(completed, checkTask))
                {
                    return;
                }

                // Result does not block here, because checkTask has already completed.
                var info = checkTask.Result;
                if (!info.CheckSucceeded || info.InfoUnavailable || !info.IsUpdateAvailable)
                {
                    return;
                }

                // BeginInvoke queues the prompt without waiting, so this pool thread never blocks
                // on the UI thread.
                uiDispatcher.BeginInvoke(new Action(() => ShowUpdatePrompt(info)));
            }
            catch
            {
            }
        }

        private static void ShowUpdatePrompt(UpdateInfo info)
        {
            try
            {
                if (!HostServices.IsInitialized)
                {
                    return;
                }

                var window = new UpdateCheckWindow(HostServices.Updates, info);
                HostServices.App.ShowModelessWindow(window);
            }
            catch
            {
            }
        }

        private static string GetUpdateStampPath()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "BatchLayoutGeneratorPro", "update_check.stamp");
        }

        private static bool ShouldCheckForUpdates()
        {
            try
            {
                var stamp = GetUpdateStampPath();
                if (!File.Exists(stamp))
                {
                    return true;
                }

                // AssumeUniversal with AdjustToUniversal reads a stamp without an offset as UTC,
                // so the subtraction below compares like with like; unparsable contents trigger a
                // new check.
                if (!DateTime.TryParse(
                        File.ReadAllText(stamp).Trim(),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var last))
                {
                    return true;
                }

                // For example, a stamp at 08:00 UTC and a current time of 07:00 UTC the next day
                // gives 23 hours, so no check runs; at 08:00 one does.
                return (DateTime.UtcNow - last).TotalHours >= CheckIntervalHours;
            }
            catch
            {
                // Any I/O error favors checking rather than skipping.
                return true;
            }
        }

        private static void MarkCheckStarted()
        {
            try
            {
                var stamp = GetUpdateStampPath();
                var dir = Path.GetDirectoryName(stamp);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Writes in the round-trip "o" format, which the parse in ShouldCheckForUpdates
                // reads back.
                File.WriteAllText(stamp, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            }
            catch
            {
                // Non-fatal.
            }
        }
    }
}
