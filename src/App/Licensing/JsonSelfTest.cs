/*
 * Checks once per session that System.Text.Json can round-trip an object in this process, caches
 * the pass or fail result in static state and writes the outcome to the diagnostics log.
 * RunJsonSelfTest claims the single run under a lock, serializes and deserializes a one-property
 * payload, and records the result through SetSelfTestPassed, which GetSelfTestPassed reads back.
 * DescribeJsonAssembly adds the version and file location of the System.Text.Json assembly
 * actually loaded, so each log entry shows which copy was used.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace App.Licensing
{
    public static class JsonSelfTest
    {
        /// <summary>
        /// Set as soon as the first run is claimed, whatever its outcome, so a failed or throwing
        /// run is not repeated later in the session.
        /// </summary>
        private static bool s_tested;

        private static readonly object s_guard = new object();
        /// <summary>
        /// Starts true, so GetSelfTestPassed reports a pass before any run has finished; only a
        /// wrong echo or an exception sets it false.
        /// </summary>
        private static bool s_passed = true;

        /// <summary>Outcome of the self-test; true until a run has failed.</summary>
        public static bool GetSelfTestPassed()
        {
            return s_passed;
        }

        private static void SetSelfTestPassed(bool passed)
        {
            s_passed = passed;
        }

        /// <summary>
        /// Round-trips a small payload through System.Text.Json once per session and logs the
        /// outcome. Later calls return the cached result.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool RunJsonSelfTest(string context)
        {
            lock (s_guard)
            {
                if (s_tested) return GetSelfTestPassed();
                // The flag is claimed inside the lock, but the round trip itself runs outside it,
                // so the lock is held only for the check-and-claim.
                s_tested = true;
            }

            try
            {
                var probe = new SelfTestPayload();
                probe.Payload = "gr-selftest";
                SelfTestPayload echo = JsonSerializer.Deserialize<SelfTestPayload>(JsonSerializer.Serialize(probe));
                // Passes only if an object came back and its property is unchanged; a null result
                // makes the comparison false and so counts as a failure.
                bool passed = echo?.Payload == "gr-selftest";
                SetSelfTestPassed(passed);
                if (passed)
                {
                    DiagnosticsLog.LogForced("[json-selftest] OK on " + context + " — " + DescribeJsonAssembly());
                }
                else
                {
                    DiagnosticsLog.LogForced($"[json-selftest] *** FAILED *** on {context} — round trip returned " +
                                             $"'{echo?.Payload ?? "<null>"}' instead of 'gr-selftest'. {DescribeJsonAssembly()}");
                }
                return passed;
            }
            catch (Exception ex)
            {
                // An exception anywhere in the round trip marks the test failed, just as a wrong
                // echo does, and the log adds the exception details.
                SetSelfTestPassed(false);
                DiagnosticsLog.LogForced("[json-selftest] *** FAILED *** on " + context + " — System.Text.Json is NOT usable in this process. JSON-backed features will degrade (settings fall back to defaults, licence reads as not activated, assembly data is skipped) but the plugin stays loaded. Most likely cause: another add-in loaded an incompatible copy of one of the shim assemblies FIRST — a CAD process shares one AppDomain with no side-by-side loading.");
                DiagnosticsLog.LogForced("[json-selftest] " + DescribeJsonAssembly());
                DiagnosticsLog.LogException("System.Text.Json load-time self-test", ex);
                return false;
            }
        }

        /// <summary>Version and file location of the System.Text.Json assembly loaded in this AppDomain.</summary>
        private static string DescribeJsonAssembly()
        {
            try
            {
                Assembly json = null;
                string location;
                foreach (Assembly candidate in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Takes the first loaded assembly whose simple name matches, ignoring case;
                    // the version and location both come from that one copy.
                    if (string.Equals(candidate.GetName().Name, "System.Text.Json", StringComparison.OrdinalIgnoreCase))
                    {
                        json = candidate;
                        break;
                    }
                }

                if (json == null) return "System.Text.Json is not loaded in this AppDomain.";

                try
                {
                    // An empty Location, as for an assembly loaded without a backing file, becomes
                    // a placeholder; reading Location can itself throw, and the inner catch turns
                    // that into a second placeholder.
                    location = string.IsNullOrEmpty(json.Location) ? "<no file location>" : json.Location;
                }
                catch
                {
                    location = "<location unavailable>";
                }

                return $"System.Text.Json {json.GetName().Version} at '{location}'.";
            }
            catch (Exception ex)
            {
                return "System.Text.Json identity unavailable (" + ex.GetType().Name + ").";
            }
        }

        private sealed class SelfTestPayload
        {
            public string Payload { get; set; }
        }
    }
}
