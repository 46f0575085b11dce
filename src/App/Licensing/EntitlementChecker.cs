/*
 * Decides whether the plugin may run by asking the Exchange entitlement web service about the user
 * in the ONLINEUSERID system variable. When no answer comes back, it falls back to a timestamp
 * kept under the current user's registry key. IsLicensed drives the flow: a completed online check
 * settles the result and, when positive, refreshes the stored timestamp. Otherwise the stored
 * timestamp is read, rejected if it lies too far in the future, and accepted if it is recent
 * enough. The app identifier goes through a reversible XOR-plus-Base64 round trip before it is
 * placed in the request URL.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Microsoft.Win32;

namespace App.Licensing
{
    /// <summary>
    /// Checks the Autodesk Exchange entitlement of the ONLINEUSERID before the plugin runs.
    /// Uses a cached registry validation when a request fails due to connectivity.
    /// </summary>
    public static class EntitlementChecker
    {
        public const string AppId = "YOUR_EXCHANGE_APP_ID";

        public const string EntitlementUrl = "https://apps.exchange.autodesk.com/webservices/checkentitlement";
        public const string RegistryKeyPath = @"Software\BatchLayoutGeneratorPro";
        public const string LastValidated = "LastValidated";
        /// <summary>
        /// Days a stored validation stays usable offline; the comparison is inclusive, so an age of
        /// exactly 14.0 days still passes.
        /// </summary>
        public const int MaxOfflineDays = 14;
        /// <summary>
        /// Negative, so IsClockTampered fires only when the stored timestamp lies more than six
        /// hours ahead of the current UTC clock.
        /// </summary>
        public const double RecheckIntervalHours = -6d;
        private static readonly byte[] obfuscationKey = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00 };

        public static bool IsLicensed()
        {
            bool isValid;
            // Only a completed online answer decides here; a definite "not valid" returns false
            // without consulting the cache, which is read only when no answer was obtained.
            if (TryQueryExchange(out isValid))
            {
                if (isValid)
                {
                    // Refreshing the timestamp restarts the offline window, so the following 14
                    // days of connectivity failures can still pass.
                    MarkLastValidation(DateTime.UtcNow);
                    return true;
                }
                return false;
            }

            DateTime cachedCheckUtc;
            if (TryGetLastValidation(out cachedCheckUtc))
            {
                // The future-timestamp check runs before the age check because a negative age
                // would otherwise satisfy the 14-day bound.
                if (IsClockTampered(cachedCheckUtc))
                {
                    return false;
                }
                if (IsCacheStillValid(cachedCheckUtc))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true only when a response was read with status 200, and isValid then carries the
        /// parsed flag. Every failure path returns false with isValid false, which IsLicensed
        /// treats as "no answer" and resolves from the registry.
        /// </summary>
        private static bool TryQueryExchange(out bool isValid)
        {
            isValid = false;
            try
            {
                string userId = GetOnlineUserId();
                // A blank or "0" value is treated as no signed-in user, so the online check is
                // skipped and the cached timestamp decides.
                if (string.IsNullOrWhiteSpace(userId) || userId == "0")
                {
                    return false;
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BuildRequestUrl(userId));
                request.Method = "GET";
                // Both timeouts are in milliseconds, so connecting and each read wait at most 15
                // seconds.
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;

                // HttpWebRequest throws WebException for error statuses such as 404 or 500, so
                // those reach the catch below rather than the status comparison.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream ?? Stream.Null))
                {
                    string payload = reader.ReadToEnd();
                    // If the JSON root is not an object, TryGetProperty throws
                    // InvalidOperationException, which lands in the general catch and returns
                    // false.
                    isValid = ParseIsValid(payload);
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (WebException)
            {
                // Network/proxy failure - return false so IsLicensed falls back to cached validation.
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string GetOnlineUserId()
        {
            try
            {
                object value = Application.GetSystemVariable("ONLINEUSERID");
                // Trimming means a value such as " 0 " is also rejected by the "0" comparison in
                // TryQueryExchange.
                return (value?.ToString() ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string BuildRequestUrl(string userId)
        {
            // Encoding and then decoding restores the AppId text, because XOR with the same key
            // bytes undoes itself; an empty AppId yields an empty appid parameter.
            string encodedAppId = DecodeAppId(EncodeAppId());
            return string.Format(CultureInfo.InvariantCulture,
                "{0}?userid={1}&appid={2}",
                EntitlementUrl,
                Uri.EscapeDataString(userId),
                Uri.EscapeDataString(encodedAppId));
        }

        /// <summary>
        /// Only a JSON true literal under "IsValid" or "isValid" counts; the string "true", the
        /// number 1, or a missing property all give false.
        /// </summary>
        private static bool ParseIsValid(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                return false;
            }

            try
            {
                using (JsonDocument document = JsonDocument.Parse(payload))
                {
                    JsonElement root = document.RootElement;
                    JsonElement isValidElement;
                    if (root.TryGetProperty("IsValid", out isValidElement) && isValidElement.ValueKind == JsonValueKind.True)
                    {
                        return true;
                    }
                    if (root.TryGetProperty("isValid", out isValidElement) && isValidElement.ValueKind == JsonValueKind.True)
                    {
                        return true;
                    }
                }
            }
            catch (JsonException)
            {
                return false;
            }

            return false;
        }

        private static void MarkLastValidation(DateTime utcTime)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                {
                    if (key == null)
                    {
                        return;
                    }
                    // Written as a round-trip "O" string carrying the UTC kind marker, so
                    // TryGetLastValidation can parse it back with RoundtripKind.
                    key.SetValue(LastValidated, utcTime.ToString("O", CultureInfo.InvariantCulture), RegistryValueKind.String);
                }
            }
            catch
            {
                // Ignore registry write failures; validation can still proceed this session.
            }
        }

        /// <summary>
        /// Returns false with DateTime.MinValue when the key or value is missing, when the text
        /// does not parse, or when registry access throws.
        /// </summary>
        private static bool TryGetLastValidation(out DateTime utcTime)
        {
            utcTime = DateTime.MinValue;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    object value = key.GetValue(LastValidated);
                    if (value == null)
                    {
                        return false;
                    }

                    DateTime parsed;
                    if (DateTime.TryParse(value.ToString() ?? string.Empty, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
                    {
                        // Converting to UTC keeps the subtractions in the two checks below on one
                        // time base, even if the stored text carried a local offset.
                        utcTime = parsed.ToUniversalTime();
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        private static bool IsCacheStillValid(DateTime lastValidatedUtc)
        {
            // Example: validated 10 days ago gives 10 ≤ 14, so it is valid; 15 days ago gives 15 >
            // 14, so it has expired. A timestamp up to six hours in the future gives a small
            // negative age and also passes.
            return (DateTime.UtcNow - lastValidatedUtc).TotalDays <= MaxOfflineDays;
        }

        // Detects a clock set backward past tolerance which would bypass the cache expiry.
        private static bool IsClockTampered(DateTime lastValidatedUtc)
        {
            // Example: a stored time 8 hours ahead of now gives −8 < −6 and is flagged; 3 hours
            // ahead gives −3 and is not flagged.
            return (DateTime.UtcNow - lastValidatedUtc).TotalHours < RecheckIntervalHours;
        }

        /// <summary>
        /// Trivial value-encoding - NOT cryptographically secure.
        /// Deters casual inspection but does not protect against determined decompilation or reverse engineering.
        /// </summary>
        private static string EncodeAppId()
        {
            return EncodeAppId(AppId);
        }

        /// <summary>
        /// Trivial value-encoding - NOT cryptographically secure.
        /// Deters casual inspection but does not protect against determined decompilation or reverse engineering.
        /// </summary>
        private static string EncodeAppId(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return string.Empty;
            }

            byte[] text = System.Text.Encoding.UTF8.GetBytes(plainText);
            for (int i = 0; i < text.Length; i++)
            {
                // Each byte is XORed with the key byte at the same index modulo the key length, so
                // the key repeats over longer input.
                text[i] = (byte)(text[i] ^ obfuscationKey[i % obfuscationKey.Length]);
            }

            // Base64 turns the XORed bytes, which need not form valid UTF-8, into representable
            // text.
            return Convert.ToBase64String(text);
        }

        /// <summary>
        /// Trivial value-encoding - NOT cryptographically secure.
        /// Deters casual inspection but does not protect against determined decompilation or reverse engineering.
        /// </summary>
        private static string DecodeAppId(string encodedText)
        {
            if (string.IsNullOrEmpty(encodedText))
            {
                return string.Empty;
            }

            try
            {
                // Invalid Base64 throws FormatException, which is caught below and turned into an
                // empty string.
                byte[] data = Convert.FromBase64String(encodedText);
                for (int i = 0; i < data.Length; i++)
                {
                    // This is the same XOR as in EncodeAppId; applying it twice restores the
                    // original bytes.
                    data[i] = (byte)(data[i] ^ obfuscationKey[i % obfuscationKey.Length]);
                }

                return System.Text.Encoding.UTF8.GetString(data);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
