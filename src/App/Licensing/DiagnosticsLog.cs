/*
 * Appends timestamped diagnostic lines to a log file, and never lets a logging failure reach the
 * caller. LogMessage honours the Enabled switch, but LogForced and LogException always write.
 * Every write goes through AppendLine, which looks up the target path again on each call.
 */
namespace App.Licensing
{
    using System;
    using System.IO;
    using System.Text;
    using BatchLayoutGeneratorPro.Abstractions;

    internal static class DiagnosticsLog
    {
        /// <summary>
        /// Mutable global switch that only LogMessage checks.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Used only when reading the host's configured log path throws.
        /// </summary>
        public static string FallbackLogPath = Path.Combine(Path.GetTempPath(), "GR_RibbonBuilder.log");

        public static void LogMessage(string message)
        {
            if (!Enabled)
            {
                return;
            }

            AppendLine(message);
        }

        public static void LogForced(string message)
        {
            AppendLine(message);
        }

        /// <summary>
        /// Walks the InnerException chain, giving each level a depth index, so an exception with
        /// one inner produces entries [0] and [1]. All of them go out as a single AppendLine call.
        /// </summary>
        public static void LogException(string operation, Exception exception)
        {
            try
            {
                var builder = new StringBuilder();
                builder.AppendLine($"[EXCEPTION-CHAIN] operation: {operation}");
                int depth = 0;
                Exception? current = exception;
                while (current != null)
                {
                    builder.AppendLine($"  [{depth}] {current.GetType().FullName}: {current.Message}");
                    // Only FileLoadException and FileNotFoundException carry a FusionLog; for any
                    // other type this stays null and the line is skipped.
                    var fusionLog = (current as FileLoadException)?.FusionLog ?? (current as FileNotFoundException)?.FusionLog;
                    if (!string.IsNullOrEmpty(fusionLog))
                    {
                        // Line feeds become spaces so the fusion log stays on one entry line.
                        builder.AppendLine("      FusionLog: " + fusionLog.Replace('\n', ' ').TrimEnd());
                    }

                    if (current.StackTrace != null)
                    {
                        builder.AppendLine("      stack: " + current.StackTrace);
                    }

                    current = current.InnerException;
                    depth++;
                }

                // TrimEnd drops the builder's trailing newline, because AppendLine adds its own.
                AppendLine(builder.ToString().TrimEnd());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Catches every exception on both path lookup and write, so callers never see an I/O
        /// error.
        /// </summary>
        private static void AppendLine(string message)
        {
            string path;
            try
            {
                path = HostServices.Ribbon.DiagnosticsLogPath;
            }
            catch
            {
                path = FallbackLogPath;
            }

            try
            {
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [gen-diag] {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}
