using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using BatchLayoutGeneratorPro.Abstractions;

namespace App.Licensing
{
    /// <summary>
    /// Compares the running build with the published JSON version manifest.
    /// </summary>
    public sealed class ManifestUpdateChecker : IUpdateChecker
    {
        /// <summary>The canonical manifest URL.</summary>
        public const string DefaultManifestUrl = "https://updates.example/version/blgp.json";

        private const int TimeoutSeconds = 15;

        private readonly string _url;

        /// <param name="manifestUrl">Manifest URL. Blank selects the canonical URL.</param>
        public ManifestUpdateChecker(string manifestUrl = null)
        {
            _url = string.IsNullOrWhiteSpace(manifestUrl) ? DefaultManifestUrl : manifestUrl;
        }

        /// <summary>
        /// Fetches the manifest and compares it with the running build.
        /// Every fetch failure becomes "no information" (HasInformation = false).
        /// </summary>
        public async Task<UpdateInfo> CheckAsync()
        {
            string current = CurrentVersion();

            try
            {
                NoteNegotiation();
                return await Fetch(current).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Only failures the shim classifies as negotiation problems get a second attempt;
                // every other failure is logged once and reported as no information.
                if (ShouldRetry(ex))
                {
                    // The failure was classified as a TLS negotiation problem: try once more.
                    try
                    {
                        return await Fetch(current).ConfigureAwait(false);
                    }
                    catch (Exception retryEx)
                    {
                        // A failed retry is logged under its own label, so the log shows that both
                        // attempts failed.
                        DiagnosticsLog.LogException(string.Concat("GR_CheckUpdates: TLS12 retry against ", _url), retryEx);
                        return NoInformation(current);
                    }
                }

                // Network, DNS, TLS handshake or timeout: reported silently as "no information".
                DiagnosticsLog.LogException(string.Concat("GR_CheckUpdates: fetching ", _url), ex);
                return NoInformation(current);
            }
        }

        private async Task<UpdateInfo> Fetch(string current)
        {
            // The shared client applies the 15-second timeout; a timeout surfaces as an exception
            // and ends up in CheckAsync's catch.
            using (HttpResponseMessage response = await _httpClient.GetAsync(_url).ConfigureAwait(false))
            {
                if (response.IsSuccessStatusCode == false)
                {
                    DiagnosticsLog.LogMessage($"GR_CheckUpdates: HTTP {(int)response.StatusCode} {response.StatusCode} from {_url} — treating " +
                            "as 'no update information available'");
                    // A non-success status yields Unavailable rather than NoInformation: a check
                    // that reached the server but whose information is unavailable, which lets
                    // callers tell an HTTP error from a network or parse failure.
                    return Unavailable(current);
                }

                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A null parse result, whether from an empty body, a non-object root or an
                // unreadable version, is mapped to no information rather than to "up to date".
                return Parse(body, current) ?? NoInformation(current);
            }
        }

        private static void NoteNegotiation()
        {
            NativeNegotiationShim.LogNegotiation("GR_CheckUpdates");
        }

        private static Boolean ShouldRetry(Exception failure)
        {
            return NativeNegotiationShim.HandleNegotiationFailure(failure, "GR_CheckUpdates");
        }

        /// <summary>
        /// Parses the manifest. null on any structural defect — the caller maps that to
        /// "no information", because a malformed document is not evidence that the version is stale.
        /// </summary>
        private static UpdateInfo Parse(string body, string current)
        {
            if (String.IsNullOrWhiteSpace(body)) return null;

            try
            {
                return ParseManifest(body, current);
            }
            catch (Exception ex)
            {
                DiagnosticsLog.LogMessage(string.Concat($"[updates] manifest parse failed ({ex.GetType().Name}: {ex.Message}) — ",
                                                        "treated as 'no update information'."));
                return null;
            }
        }

        private static UpdateInfo ParseManifest(string body, string current)
        {
            using JsonDocument document = System.Text.Json.JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            // A JSON array or scalar at the root is a structural defect, not an exception, so it
            // returns null here.
            if (root.ValueKind != JsonValueKind.Object) return null;

            string remote = Text(root, "version");
            if (String.IsNullOrWhiteSpace(remote)) return null;

            // Both halves must parse as a version; an unreadable version is reported as
            // no information rather than a guess.
            if (TryVersion(remote, out Version offered) == false) return null;
            if (TryVersion(current, out Version installed) == false) return null;

            // Only a strictly higher remote version counts as newer; an equal or older manifest
            // reports no update.
            bool newer = Compare(offered, installed) > 0;

            bool unsupported = false;
            string minimum = Text(root, "min_supported");
            // A missing or unparsable min_supported leaves unsupported false instead of blocking
            // the installed build.
            if (String.IsNullOrWhiteSpace(minimum) == false
                    && TryVersion(minimum, out Version floor))
                unsupported = Compare(installed, floor) < 0;

            // The remote version is returned trimmed but with any leading "v" kept, exactly as the
            // manifest wrote it.
            return new UpdateInfo(newer, current, remote.Trim(), Text(root, "download"),
                                  Text(root, "notes"), true, false, unsupported,
                                  Text(root, "released"));
        }

        /// <summary>The string value of a property matched case-insensitively, or null.</summary>
        private static string Text(JsonElement element, string name)
        {
            // The first matching property wins, so with duplicate keys differing only in case the
            // earlier one is used; non-string values such as a numeric version count as absent.
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)
                        && property.Value.ValueKind == JsonValueKind.String)
                    return property.Value.GetString();
            }
            return null;
        }

        /// <summary>
        /// "major.minor.build", or "major.minor" when the build part is undefined.
        /// </summary>
        private static string CurrentVersion()
        {
            Version version = typeof(ManifestUpdateChecker).Assembly.GetName().Version;
            if (version == null) return "0.0.0";
            // Build is -1 when the assembly version has only two parts; ToString(3) would throw in
            // that case, hence ToString(2).
            return version.Build < 0 ? version.ToString(2) : version.ToString(3);
        }

        /// <summary>Accepts an optional leading "v"/"V"; rejects anything System.Version cannot parse.</summary>
        private static bool TryVersion(string text, out Version result)
        {
            // TrimStart removes every leading v or V, so "vv1.2" parses as 1.2; a single-part
            // string such as "3" fails System.Version parsing.
            if (Version.TryParse(text.Trim().TrimStart('v', 'V'), out Version parsed) == true && parsed!=null)
            {
                result = parsed;
                return true;
            }

            // The out value is a placeholder only; callers must check the return value before
            // using it.
            result = new Version(0, 0);
            return false;
        }

        /// <summary>
        /// Normalises undefined parts (-1 in System.Version) to 0 before comparing, so
        /// "1.0.3" and "1.0.3.0" compare equal.
        /// </summary>
        private static int Compare(Version a, Version b)
        {
            var left = new Version(a.Major, a.Minor, Math.Max(a.Build, 0), Math.Max(a.Revision, 0));
            var right = new Version(b.Major, b.Minor, Math.Max(b.Build, 0), Math.Max(b.Revision, 0));
            return left.CompareTo(right);
        }

        private static UpdateInfo NoInformation(string current)
        {
            return new UpdateInfo(false, current, string.Empty, null, null, false, false, false, null);
        }

        private static UpdateInfo Unavailable(string current)
        {
            return new UpdateInfo(false, current, string.Empty, null, null, true, true, false, null);
        }

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
            client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("BatchLayoutGeneratorPro/" + CurrentVersion());
            return client;
        }

        /// <summary>
        /// One client shared by every checker instance reuses its connections; its headers are
        /// fixed when the type is first used.
        /// </summary>
        private static readonly HttpClient _httpClient = CreateClient();
    }
}
