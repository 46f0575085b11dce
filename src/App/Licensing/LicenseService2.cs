/*
 * Activates, validates and deactivates a license key against a remote HTTP API, and keeps the
 * result as a small encoded JSON file in the user's roaming application data folder. IsEntitled,
 * Activate, Validate, Deactivate and GetSnapshot each take _sync and load the record through
 * License(), which reads the file once and then serves the in-memory copy. Server round trips go
 * through PostAndParse, and results are written back through SaveCache, so memory and file change
 * together. Offline tolerance rests on LastValidatedUtc: after 24 hours the server is asked again,
 * and access lasts up to 14 days from the last successful check. These operations catch their own
 * exceptions and report failure through the return value and StatusMessage.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BatchLayoutGeneratorPro.Abstractions;
using Microsoft.Win32;

namespace App.Licensing
{
    /// <summary>
    /// Lemon Squeezy license activation and validation for Batch Layout Generator Pro.
    /// </summary>
    /// <remarks>
    /// Validation re-checks the license server. When the server cannot be reached, the manager
    /// falls back to a grace window measured from the last successful server check.
    /// The activation is cached in <c>%APPDATA%\BatchLayoutGeneratorPro\license.dat</c> as
    /// XOR-obfuscated, base64-wrapped UTF-8 JSON.
    /// </remarks>
    public sealed class LicenseService2 : ILicenseProvider, ILicenseManager
    {
        public const string WebsiteUrl = "https://miterio.lemonsqueezy.com/";

        /// <summary>
        /// PostAndParse appends "/activate", "/validate" or "/deactivate" to this base.
        /// </summary>
        public const string ApiBaseUrl =
            "https://api.lemonsqueezy.com/v1/licenses";

        /// <summary>Days the plugin keeps running after a last successful server validation.</summary>
        public const int StartupValidationDays = 14;

        /// <summary>Hours the cached validation result stays trusted before re-checking the server.</summary>
        public const int RevalidateAfterHours = 24;

        /// <summary>Hours the clock may lie before the last validation before the cache is distrusted.</summary>
        public const double ClockSkewToleranceHours = -6d;

        /// <summary>
        /// Used as the shared client's Timeout. A slower request throws, and PostAndParse turns
        /// that into null, the unreachable case.
        /// </summary>
        private const int HttpTimeoutSeconds = 15;

        /// <summary>
        /// Stored without a trailing slash, so appending a path that starts with '/' yields exactly
        /// one separator.
        /// </summary>
        private readonly string _baseUrl;
        private readonly string _licenseFile;
        /// <summary>
        /// Clock source for every time window. Tests can inject one through the internal
        /// constructor.
        /// </summary>
        private readonly Func<DateTime> _utcNow;
        /// <summary>
        /// Held across the blocking HTTP calls, so a second caller waits up to the request timeout.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Null together with _licenseLoaded set means the file was checked and held no usable
        /// license.
        /// </summary>
        private LicenseRecord _licenseData;
        /// <summary>
        /// Once set, License() stops rereading the file. Only SaveCache and ClearCache replace the
        /// state.
        /// </summary>
        private bool _licenseLoaded;

        /// <summary>
        /// Reset to null at the start of Activate, Validate and Deactivate. Afterwards it holds the
        /// user-facing reason for the last failure or fallback.
        /// </summary>
        private string statusMessage;
        /// <summary>
        /// Raw text of the last HTTP reply, kept even when it fails to parse as JSON.
        /// </summary>
        private string lastResponseBody;

        /// <summary>
        /// Repeating key for the file's XOR step: byte i is combined with XorKey[i % 6].
        /// </summary>
        private static readonly byte[] XorKey = new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66 };
        /// <summary>
        /// One static client shared by all instances. Its timeout and headers are set once in
        /// CreateHttpClient.
        /// </summary>
        private static readonly HttpClient Http = CreateHttpClient();

        public string StatusMessage
        {
            get { return statusMessage; }
            private set { statusMessage = value; }
        }

        internal string LastResponseBody
        {
            get { return lastResponseBody; }
            private set { lastResponseBody = value; }
        }

        public LicenseService2()
            : this(ApiBaseUrl, DefaultLicenseFile(), null)
        {
        }

        internal LicenseService2(string baseUrl, string licenseFile, Func<DateTime> utcNow)
        {
            // baseUrl must not be null, because TrimEnd is called on it directly.
            _baseUrl = baseUrl.TrimEnd('/');
            _licenseFile = licenseFile;
            // A null clock falls back to the real UTC time.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        public bool IsEntitled()
        {
            try
            {
                lock (_sync)
                {
                    LicenseRecord cache = License();
                    if (cache == null)
                    {
                        return false;
                    }
                    DateTime now = _utcNow();
                    // Hours since the last successful server check. The value is negative when the
                    // system clock is behind the stored time.
                    double clock = (now - cache.LastValidatedUtc).TotalHours;
                    // A clock more than 6 hours behind the last check, e.g. clock = -7, denies
                    // access without contacting the server.
                    if (clock < ClockSkewToleranceHours)
                    {
                        return false;
                    }
                    // From 24 hours on, e.g. clock = 30, the server is asked again. The result is
                    // ignored here because any reply already updates status, expiry and
                    // LastValidatedUtc in the cached record.
                    if (clock >= RevalidateAfterHours)
                    {
                        bool ignoredValid;
                        string ignoredError;
                        TryRevalidate(cache, out ignoredValid, out ignoredError);
                    }
                    // Uses the record as it stands after any revalidation, so a server-reported
                    // expiry or disable takes effect at once.
                    if (!EntitledAt(cache, now))
                    {
                        return false;
                    }
                    // LastValidatedUtc is read again here because a reply refreshes it. If the
                    // server was unreachable, a last success 10 days ago passes and 15 days ago
                    // fails.
                    return (now - cache.LastValidatedUtc).TotalDays <= StartupValidationDays;
                }
            }
            catch
            {
                // Any exception denies access instead of reaching the command.
                return false;
            }
        }

        public bool SupportsTrial
        {
            get { return false; }
        }

        public LicenseStatus StartTrial()
        {
            StatusMessage = "Free trials are not available in this edition.";
            return LicenseStatus.Invalid;
        }

        public LicenseStatus Activate(string key)
        {
            StatusMessage = null;
            try
            {
                // Null is treated as empty, and surrounding whitespace is dropped before the key
                // is sent or compared.
                key = (key ?? string.Empty).Trim();
                if (key.Length == 0)
                {
                    StatusMessage = "Please enter a license key.";
                    return LicenseStatus.Invalid;
                }
                lock (_sync)
                {
                    LicenseRecord cache = License();
                    // Re-entering the stored key (compared case-insensitively) first asks the
                    // server to deactivate the stored instance. The outcome is ignored and
                    // activation proceeds either way.
                    if (cache != null
                        && string.Equals(cache.LicenseKey, key, StringComparison.OrdinalIgnoreCase)
                        && cache.InstanceId.Length > 0)
                    {
                        string ignored;
                        TryDeactivate(cache.LicenseKey, cache.InstanceId, out ignored);
                    }
                    Dictionary<string, string> body = new Dictionary<string, string>
                    {
                        { "license_key", key },
                        { "instance_name", GetMachineId() },
                    };
                    using (JsonDocument document = PostAndParse("/activate", body))
                    {
                        // Null means no parseable reply: a network failure, a timeout or a
                        // non-JSON body.
                        if (document == null)
                        {
                            StatusMessage =
                                "Could not reach the license server. Check your internet connection and try again.";
                            return LicenseStatus.Error;
                        }
                        JsonElement root = document.RootElement;
                        // Only a literal JSON true counts as activated. A missing field or any
                        // other value is a refusal.
                        if (!GetBool(root, "activated"))
                        {
                            StatusMessage =
                                ServerError(root) ?? "The license key could not be activated.";
                            // A refusal maps to Expired only when the reply's license_key.status
                            // is "expired"; anything else maps to Invalid.
                            return ServerRefusal(root);
                        }
                        // The entered key becomes the stored key. Status, expiry, counts and
                        // instance id come from the reply.
                        LicenseRecord fresh = FromResponse(root, key);
                        // Counts as a successful server check, which starts both the 24-hour and
                        // the 14-day windows.
                        fresh.LastValidatedUtc = _utcNow();
                        // Saved even when the license is not usable, so later calls see the
                        // server's status.
                        SaveCache(fresh);
                        // Activation can succeed on the server yet return Expired when the status
                        // is not active or the expiry has passed.
                        return EntitledAt(fresh, _utcNow())
                            ? LicenseStatus.Valid
                            : LicenseStatus.Expired;
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Unexpected failure during activation: " + ex.Message;
                return LicenseStatus.Error;
            }
        }

        public LicenseStatus Validate()
        {
            StatusMessage = null;
            try
            {
                lock (_sync)
                {
                    LicenseRecord cache = License();
                    if (cache == null)
                    {
                        StatusMessage = "No license is activated on this machine.";
                        return LicenseStatus.NotActivated;
                    }
                    bool serverSaysValid;
                    string serverError;
                    // False means no reply at all. Any reply, valid or not, has already updated
                    // and saved the record.
                    if (!TryRevalidate(cache, out serverSaysValid, out serverError))
                    {
                        DateTime now = _utcNow();
                        // Same 14-day rule as IsEntitled: an active record last confirmed 3 days
                        // ago gives OfflineGrace; one confirmed 20 days ago gives Error.
                        bool inGrace = EntitledAt(cache, now)
                            && (now - cache.LastValidatedUtc).TotalDays <= StartupValidationDays;
                        StatusMessage = inGrace
                            ? "License server unreachable — running on the offline grace window."
                            : "License server unreachable and the offline grace window has lapsed.";
                        return inGrace ? LicenseStatus.OfflineGrace : LicenseStatus.Error;
                    }
                    if (serverSaysValid)
                    {
                        return LicenseStatus.Valid;
                    }
                    StatusMessage = serverError ?? "The license is no longer valid.";
                    // cache.Status was just refreshed from this reply, so "expired" reflects the
                    // server's current view.
                    return string.Equals(cache.Status, "expired", StringComparison.OrdinalIgnoreCase)
                        ? LicenseStatus.Expired
                        : LicenseStatus.Invalid;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Unexpected failure during validation: " + ex.Message;
                return LicenseStatus.Error;
            }
        }

        public bool Deactivate()
        {
            StatusMessage = null;
            try
            {
                lock (_sync)
                {
                    LicenseRecord cache = License();
                    if (cache == null)
                    {
                        StatusMessage = "No license is activated on this machine.";
                        return false;
                    }
                    string serverError;
                    bool serverReachedAndOk =
                        TryDeactivate(cache.LicenseKey, cache.InstanceId, out serverError);
                    // The local record and file are cleared whatever the server said, so the
                    // machine is unlicensed afterwards even when offline.
                    ClearCache();
                    if (!serverReachedAndOk)
                    {
                        // serverError is set only when a reply arrived. Its text then takes
                        // precedence over the offline message.
                        StatusMessage = serverError
                            ?? "Local activation cleared, but the license server could not be reached to "
                            + "free the activation slot. It will free up when the subscription is next validated.";
                    }
                    // False covers both an unreachable server and a server that refused to
                    // deactivate.
                    return serverReachedAndOk;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Unexpected failure during deactivation: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds the status from the stored record without any network call. The checks run in
        /// order, so "disabled" wins over expiry. An active, unexpired record last confirmed more
        /// than 14 days ago reports OfflineGrace.
        /// </summary>
        public LicenseSnapshot GetSnapshot()
        {
            try
            {
                lock (_sync)
                {
                    LicenseRecord cache = License();
                    if (cache == null)
                    {
                        // Without a usable record, every detail field is null.
                        return new LicenseSnapshot(
                            LicenseStatus.NotActivated, null, null, null, null, null, false);
                    }
                    DateTime now = _utcNow();
                    LicenseStatus status;
                    if (string.Equals(cache.Status, "disabled", StringComparison.OrdinalIgnoreCase))
                    {
                        status = LicenseStatus.Invalid;
                    }
                    else if (string.Equals(cache.Status, "expired", StringComparison.OrdinalIgnoreCase)
                             || (cache.ExpiresAtUtc.HasValue && cache.ExpiresAtUtc.Value <= now))
                    {
                        status = LicenseStatus.Expired;
                    }
                    else if (!string.Equals(cache.Status, "active", StringComparison.OrdinalIgnoreCase))
                    {
                        status = LicenseStatus.Invalid;
                    }
                    else if ((now - cache.LastValidatedUtc).TotalDays > StartupValidationDays)
                    {
                        status = LicenseStatus.OfflineGrace;
                    }
                    else
                    {
                        status = LicenseStatus.Valid;
                    }
                    // The key is masked before it leaves the class; the final argument is false on
                    // every path here.
                    return new LicenseSnapshot(
                        status, MaskKey(cache.LicenseKey), cache.ExpiresAtUtc, cache.ActivationUsage,
                        cache.ActivationLimit, cache.LastValidatedUtc, false);
                }
            }
            catch
            {
                return new LicenseSnapshot(
                    LicenseStatus.Error, null, null, null, null, null, false);
            }
        }

        /// <summary>
        /// Re-validates <paramref name="cache"/> against the server, updating it in place on
        /// success. Returns <c>false</c> only when the server was unreachable — callers treat
        /// that as the offline-grace path, not as a refusal.
        /// </summary>
        private bool TryRevalidate(LicenseRecord cache, out bool isValid, out string serverError)
        {
            isValid = false;
            serverError = null;
            Dictionary<string, string> body = new Dictionary<string, string>
            {
                { "license_key", cache.LicenseKey },
                { "instance_id", cache.InstanceId },
            };
            using (JsonDocument document = PostAndParse("/validate", body))
            {
                if (document == null)
                {
                    return false;
                }
                JsonElement root = document.RootElement;
                isValid = GetBool(root, "valid");
                serverError = ServerError(root);
                JsonElement key;
                // Only an object-valued license_key updates the record.
                if (root.TryGetProperty("license_key", out key) && key.ValueKind == JsonValueKind.Object)
                {
                    ApplyKey(cache, key);
                }
                // Any reply, including a refusal, counts as server contact and resets the clock.
                cache.LastValidatedUtc = _utcNow();
                SaveCache(cache);
                return true;
            }
        }

        private bool TryDeactivate(string key, string instanceId, out string error)
        {
            error = null;
            Dictionary<string, string> body = new Dictionary<string, string>
            {
                { "license_key", key },
                { "instance_id", instanceId },
            };
            using (JsonDocument document = PostAndParse("/deactivate", body))
            {
                if (document == null)
                {
                    return false;
                }
                error = ServerError(document.RootElement);
                // True only when the reply contains "deactivated": true.
                return GetBool(document.RootElement, "deactivated");
            }
        }

        private JsonDocument PostAndParse(string path, Dictionary<string, string> body)
        {
            try
            {
                using (FormUrlEncodedContent content = new FormUrlEncodedContent(body))
                {
                    // Blocks the calling thread until the response arrives or the 15-second
                    // timeout throws.
                    HttpResponseMessage response = Http.PostAsync(_baseUrl + path, content)
                        .ConfigureAwait(false).GetAwaiter().GetResult();
                    using (response)
                    {
                        // The HTTP status code is not checked. An error reply is parsed like any
                        // other, and its JSON fields decide the outcome.
                        string text = response.Content.ReadAsStringAsync()
                            .ConfigureAwait(false).GetAwaiter().GetResult();
                        LastResponseBody = text;
                        // Non-JSON text throws here and becomes null. On success the caller owns
                        // the returned document and disposes it.
                        return JsonDocument.Parse(text);
                    }
                }
            }
            catch
            {
                // Network errors, timeouts and parse failures all become null, which callers read
                // as "server unreachable".
                return null;
            }
        }

        /// <summary>
        /// <c>"BLGP-"</c> followed by the lowercase hex SHA-256 of the machine GUID
        /// (or the machine name when the GUID is unavailable).
        /// </summary>
        internal static string GetMachineId()
        {
            string id;
            try
            {
                // Opens the 64-bit registry view explicitly, so a 32-bit process reads the same
                // value as a 64-bit one.
                using (RegistryKey hive = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hive.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    id = key?.GetValue("MachineGuid") as string ?? string.Empty;
                }
            }
            catch
            {
                id = string.Empty;
            }
            if (string.IsNullOrWhiteSpace(id))
            {
                // Used when the registry value is missing, empty, or could not be read.
                id = Environment.MachineName;
            }
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(id));
                StringBuilder hex = new StringBuilder(40);
                // Stops at 40 hex characters, so only the first 20 of the 32 hash bytes are used,
                // giving "BLGP-" plus 40 characters.
                for (int i = 0; i < hash.Length && hex.Length < 40; i++)
                {
                    hex.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                }
                return "BLGP-" + hex;
            }
        }

        /// <summary>
        /// Requires status "active" (any case) and either no expiry or an expiry strictly after at.
        /// An expiry equal to at already counts as expired.
        /// </summary>
        private static bool EntitledAt(LicenseRecord cache, DateTime at)
        {
            if (!string.Equals(cache.Status, "active", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (cache.ExpiresAtUtc.HasValue)
            {
                return cache.ExpiresAtUtc.Value > at;
            }
            return true;
        }

        private static LicenseStatus ServerRefusal(JsonElement root)
        {
            JsonElement key;
            if (root.TryGetProperty("license_key", out key)
                && key.ValueKind == JsonValueKind.Object
                && string.Equals(GetString(key, "status"), "expired", StringComparison.OrdinalIgnoreCase))
            {
                return LicenseStatus.Expired;
            }
            return LicenseStatus.Invalid;
        }

        private static LicenseRecord FromResponse(JsonElement root, string fallbackKey)
        {
            LicenseRecord cache = new LicenseRecord { LicenseKey = fallbackKey };
            JsonElement key;
            if (root.TryGetProperty("license_key", out key) && key.ValueKind == JsonValueKind.Object)
            {
                ApplyKey(cache, key);
            }
            JsonElement instance;
            if (root.TryGetProperty("instance", out instance) && instance.ValueKind == JsonValueKind.Object)
            {
                cache.InstanceId = GetString(instance, "id") ?? string.Empty;
            }
            return cache;
        }

        private static void ApplyKey(LicenseRecord cache, JsonElement key)
        {
            // Status and activation counts keep their old values when the reply omits them. Expiry
            // is always overwritten, so a missing or unparsable expires_at clears it to "no
            // expiry".
            cache.Status = GetString(key, "status") ?? cache.Status;
            string expires = GetString(key, "expires_at");
            cache.ExpiresAtUtc = ParseUtc(expires);
            cache.ActivationLimit = GetInt(key, "activation_limit") ?? cache.ActivationLimit;
            cache.ActivationUsage = GetInt(key, "activation_usage") ?? cache.ActivationUsage;
        }

        private static DateTime? ParseUtc(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            DateTime parsed;
            // A timestamp without a zone is taken as UTC, and any offset is converted. For
            // example, 02:00 at +02:00 becomes 00:00 UTC.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out parsed) ? parsed : (DateTime?)null;
        }

        private static bool GetBool(JsonElement element, string name)
        {
            JsonElement value;
            return element.ValueKind == JsonValueKind.Object
                && element.TryGetProperty(name, out value)
                && value.ValueKind == JsonValueKind.True;
        }

        private static string GetString(JsonElement element, string name)
        {
            JsonElement value;
            if (element.ValueKind != JsonValueKind.Object
                || !element.TryGetProperty(name, out value)
                || value.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            return value.GetString();
        }

        private static int? GetInt(JsonElement element, string name)
        {
            JsonElement value;
            int number;
            if (element.ValueKind != JsonValueKind.Object
                || !element.TryGetProperty(name, out value)
                || value.ValueKind != JsonValueKind.Number
                || !value.TryGetInt32(out number))
            {
                return null;
            }
            return number;
        }

        private static string DefaultLicenseFile()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BatchLayoutGeneratorPro", "license.dat");
        }

        /// <summary>
        /// Reads the file at most once per instance, because the flag is set before reading. A
        /// missing, empty, corrupt or incomplete file is remembered as no license until SaveCache
        /// or ClearCache runs.
        /// </summary>
        private LicenseRecord License()
        {
            if (_licenseLoaded)
            {
                return _licenseData;
            }
            _licenseLoaded = true;
            _licenseData = null;
            try
            {
                if (!File.Exists(_licenseFile))
                {
                    return null;
                }
                // Invalid base64 comes back as an empty string and is treated as no license.
                string text = Deobfuscate(File.ReadAllText(_licenseFile));
                if (text.Length == 0)
                {
                    return null;
                }
                LicenseRecord cache = FromJson(text);
                // A record without a key or instance id counts as absent, since validate and
                // deactivate both send them.
                if (cache == null || string.IsNullOrWhiteSpace(cache.LicenseKey) || string.IsNullOrWhiteSpace(cache.InstanceId))
                {
                    return null;
                }
                _licenseData = cache;
                return _licenseData;
            }
            catch
            {
                return null;
            }
        }

        private void SaveCache(LicenseRecord cache)
        {
            // Memory is updated before the write. If the disk write fails, the exception is
            // swallowed and this process stays licensed until it restarts.
            _licenseLoaded = true;
            _licenseData = cache;
            try
            {
                string directory = Path.GetDirectoryName(_licenseFile);
                if (!string.IsNullOrEmpty(directory))
                {
                    // Creates the folder on first save. CreateDirectory does nothing when it
                    // already exists.
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(_licenseFile, Obfuscate(ToJson(cache)));
            }
            catch
            {
            }
        }

        private static string ToJson(LicenseRecord cache)
        {
            using (MemoryStream stream = new MemoryStream())
            using (Utf8JsonWriter writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteString("licenseKey", cache.LicenseKey);
                writer.WriteString("instanceId", cache.InstanceId);
                writer.WriteString("status", cache.Status);
                if (cache.ExpiresAtUtc.HasValue)
                {
                    // The round-trip "o" format matches FromJson's RoundtripKind parsing, so the
                    // UTC kind survives a save and reload.
                    writer.WriteString("expiresAtUtc", cache.ExpiresAtUtc.Value.ToString(
                        "o", CultureInfo.InvariantCulture));
                }
                else
                {
                    writer.WriteNull("expiresAtUtc");
                }
                writer.WriteString("lastValidatedUtc", cache.LastValidatedUtc.ToString(
                    "o", CultureInfo.InvariantCulture));
                if (cache.ActivationLimit.HasValue)
                {
                    writer.WriteNumber("activationLimit", cache.ActivationLimit.Value);
                }
                else
                {
                    writer.WriteNull("activationLimit");
                }
                if (cache.ActivationUsage.HasValue)
                {
                    writer.WriteNumber("activationUsage", cache.ActivationUsage.Value);
                }
                else
                {
                    writer.WriteNull("activationUsage");
                }
                writer.WriteEndObject();
                writer.Flush();
                // The stream is flushed first, so every written byte is in the array before it is
                // decoded.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static LicenseRecord FromJson(string json)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    JsonElement root = document.RootElement;
                    if (root.ValueKind != JsonValueKind.Object)
                    {
                        return null;
                    }
                    LicenseRecord cache = new LicenseRecord
                    {
                        LicenseKey = GetString(root, "licenseKey") ?? string.Empty,
                        InstanceId = GetString(root, "instanceId") ?? string.Empty,
                        Status = GetString(root, "status") ?? string.Empty,
                    };
                    string expires = GetString(root, "expiresAtUtc");
                    if (!string.IsNullOrEmpty(expires))
                    {
                        // An unparsable date throws, and the catch below turns the whole record
                        // into null.
                        cache.ExpiresAtUtc = DateTime.Parse(expires, CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind);
                    }
                    string validated = GetString(root, "lastValidatedUtc");
                    // A missing lastValidatedUtc rejects the whole record, because every time
                    // window is measured from it.
                    if (string.IsNullOrEmpty(validated))
                    {
                        return null;
                    }
                    cache.LastValidatedUtc = DateTime.Parse(validated, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind);
                    JsonElement limit;
                    if (root.TryGetProperty("activationLimit", out limit) && limit.ValueKind == JsonValueKind.Number)
                    {
                        // GetInt32 throws on a non-integer number, which also rejects the record
                        // through the catch.
                        cache.ActivationLimit = limit.GetInt32();
                    }
                    JsonElement usage;
                    if (root.TryGetProperty("activationUsage", out usage) && usage.ValueKind == JsonValueKind.Number)
                    {
                        cache.ActivationUsage = usage.GetInt32();
                    }
                    return cache;
                }
            }
            catch
            {
                return null;
            }
        }

        private void ClearCache()
        {
            // Marks the state as loaded with no data, so later calls see "not activated" without
            // rereading the file, even if deletion fails.
            _licenseData = null;
            _licenseLoaded = true;
            try
            {
                if (File.Exists(_licenseFile))
                {
                    File.Delete(_licenseFile);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes a record directly without any server call, replacing memory and file alike.
        /// </summary>
        internal void RecordLicense(string licenseKey, string instanceId, string status,
            DateTime? expiresAtUtc, DateTime lastValidatedUtc,
            int? activationLimit = null, int? activationUsage = null)
        {
            LicenseRecord cache = new LicenseRecord
            {
                LicenseKey = licenseKey,
                InstanceId = instanceId,
                Status = status,
                ExpiresAtUtc = expiresAtUtc,
                LastValidatedUtc = lastValidatedUtc,
                ActivationLimit = activationLimit,
                ActivationUsage = activationUsage,
            };
            SaveCache(cache);
        }

        /// <summary>
        /// Null or empty input gives an empty array. XOR with the same key restores the original
        /// bytes, and the file-reading path relies on that.
        /// </summary>
        private static byte[] XorBytes(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new byte[0];
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] ^= XorKey[i % XorKey.Length];
            }
            return bytes;
        }

        private static string Obfuscate(string value)
        {
            // Empty input writes an empty file, which License() reads back as no license.
            return string.IsNullOrEmpty(value) ? string.Empty : Convert.ToBase64String(XorBytes(value));
        }

        private static string Deobfuscate(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Invalid base64 falls to the catch and yields an empty string.
            try
            {
                byte[] bytes = Convert.FromBase64String(value);
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] ^= XorKey[i % XorKey.Length];
                }
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Collapses a key to <c>"first4…last4"</c>.
        /// </summary>
        private static string MaskKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            // Keys of 8 characters or fewer are returned whole.
            if (key.Length <= 8)
            {
                return key;
            }
            string text = string.Empty;
            for (int i = 0; i < 4; i++)
            {
                text += key[i].ToString();
            }
            string suffix = string.Empty;
            for (int i = key.Length - 4; i < key.Length; i++)
            {
                suffix += key[i].ToString();
            }
            // For example, "ABCD-1234-WXYZ" gives "ABCD…WXYZ".
            return text + "…" + suffix;
        }

        private static HttpClient CreateHttpClient()
        {
            HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(HttpTimeoutSeconds) };
            // Every request asks for JSON and carries a fixed User-Agent.
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            client.DefaultRequestHeaders.UserAgent.ParseAdd("BatchLayoutGeneratorPro/1.0");
            return client;
        }

        private static string ServerError(JsonElement element)
        {
            return GetString(element, "error");
        }

        /// <summary>
        /// Mutable in-memory form of the cache file. String fields default to empty so writes and
        /// comparisons need no null checks, while a missing expiry or count stays null.
        /// </summary>
        private sealed class LicenseRecord
        {
            public string LicenseKey = string.Empty;
            public string InstanceId = string.Empty;
            public string Status = string.Empty;
            public DateTime? ExpiresAtUtc;
            /// <summary>
            /// Defaults to DateTime.MinValue, but FromJson never returns a record without this
            /// value.
            /// </summary>
            public DateTime LastValidatedUtc;
            public int? ActivationLimit;
            public int? ActivationUsage;
        }
    }
}
