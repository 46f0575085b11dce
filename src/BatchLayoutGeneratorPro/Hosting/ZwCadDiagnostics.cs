/*
 * Reports plugin-load and host failures to a log file and the command line. RunJsonSelfTest
 * round-trips a small private payload through System.Text.Json and passes any exception to
 * ReportException. ReportException walks the whole exception chain into one log block and then
 * prints the innermost message on the active document's command line. LogLine and ReportException
 * share AppendToLog, which writes to the ribbon builder's log path. The log write and the
 * command-line write each swallow their own errors, so reporting itself never throws.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using BatchLayoutGeneratorPro.Abstractions;
using BatchLayoutGeneratorPro.Commands;
using BatchLayoutGeneratorPro.UI.Ribbon;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.ApplicationServices.Core;
using Application = ZwSoft.ZwCAD.ApplicationServices.Core.Application;

namespace BatchLayoutGeneratorPro.Hosting
{
    // Binding and host failures must surface loudly: every failure path logs the full
    // InnerException chain (including fusion logs) to the ribbon builder's log and
    // reports a short line on the command line.
    public static class ZwCadDiagnostics
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool RunJsonSelfTest()
        {
            try
            {
                // Serializing and then reading back tests both directions of the serializer; the
                // marker value must survive the trip.
                ProbePayload stamp = new ProbePayload { Marker = "gr-selftest" };
                string json = JsonSerializer.Serialize(stamp);
                ProbePayload back = JsonSerializer.Deserialize<ProbePayload>(json);
                // A null result or a changed marker counts as failure without any exception.
                return back != null && back.Marker == "gr-selftest";
            }
            catch (Exception ex)
            {
                // The caller gets false instead of the exception.
                ReportException("JSON binding self-test (plugin load)", ex);
                return false;
            }
        }

        public static void ReportException(string context, Exception ex)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("[EXCEPTION-CHAIN] context: " + context);
                // Depth 0 is the exception passed in. For example, an outer exception wrapping a
                // FileLoadException gives lines [0] and [1], and the fusion log sits under [1].
                int depth = 0;
                Exception cur = ex;
                while (cur != null)
                {
                    sb.AppendLine($"  [{depth}] {cur.GetType().FullName}: {cur.Message}");
                    // Only these two exception types carry a FusionLog; for any other type this is
                    // null and the section is skipped.
                    string fusion = (cur as System.IO.FileLoadException)?.FusionLog
                                 ?? (cur as System.IO.FileNotFoundException)?.FusionLog;
                    if (!string.IsNullOrEmpty(fusion))
                    {
                        sb.AppendLine("      --- FusionLog ---");
                        foreach (string line in fusion.Split('\n'))
                        {
                            // TrimEnd strips the '\r' left by splitting CRLF text on '\n'.
                            sb.AppendLine("      " + line.TrimEnd());
                        }
                    }
                    if (cur.StackTrace != null)
                    {
                        // Continuation lines of the stack are indented so they stay under the
                        // "stack:" label.
                        sb.AppendLine("      stack: " + cur.StackTrace.Replace(Environment.NewLine, Environment.NewLine + "             "));
                    }
                    cur = cur.InnerException;
                    depth++;
                }
                // A single append gives the whole chain one timestamp and PID prefix, so it stays
                // together in the file.
                AppendToLog(sb.ToString().TrimEnd());
            }
            catch { }

            // This is a separate try so a failed log write still lets the command-line message
            // through. No message is shown when no document is active.
            try
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    "\n[GR] " + context + " FAILED: " + Innermost(ex).Message +
                    " (full chain: " + ZwCadRibbonBuilder.LogFilePath + ")");
            }
            catch { }
        }

        public static void LogLine(string message) => AppendToLog(message);

        /// <summary>
        /// Returns ex itself when it has no inner exception; ex must not be null.
        /// </summary>
        private static Exception Innermost(Exception ex)
        {
            Exception cur = ex;
            while (cur.InnerException != null)
            {
                cur = cur.InnerException;
            }
            return cur;
        }

        private static void AppendToLog(string message)
        {
            try
            {
                // Each line is prefixed with local time to milliseconds and the process id; any
                // I/O error drops the line.
                System.IO.File.AppendAllText(ZwCadRibbonBuilder.LogFilePath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [PID {Process.GetCurrentProcess().Id}] {message}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>
        /// Marker is this type's only property, so the JSON holds just that one value.
        /// </summary>
        private sealed class ProbePayload
        {
            public string Marker { get; set; }
        }
    }
}
