/*
 * Keeps one process-wide copy of the global settings, read once from a JSON file under the roaming
 * ApplicationData folder when the instance is first created. Load and save failures leave the
 * in-memory Settings as they were. The failure is logged every time, while the user sees a notice
 * in the command line at most once per process.
 */
namespace App.Licensing
{
    using System;
    using System.IO;
    using System.Text.Json;
    using BatchLayoutGeneratorPro.Abstractions;
    using BatchLayoutGeneratorPro.Models;

    public sealed class GlobalSettingsStore
    {
        private const string AppFolderName = "BatchLayoutGeneratorPro";
        private const string SettingsFileName = "settings.json";

        /// <summary>
        /// Lazy&lt;T&gt; builds the singleton on first access to Instance, and the constructor runs
        /// its initial load at that moment.
        /// </summary>
        private static readonly Lazy<GlobalSettingsStore> LazyInstance = new Lazy<GlobalSettingsStore>(() => new GlobalSettingsStore());

        /// <summary>
        /// Case-insensitive matching lets JSON property names bind whatever their casing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Static, so the once-only user notice covers the whole process.
        /// </summary>
        private static bool _failureReported;

        private GlobalSettingsStore()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            SettingsFolder = Path.Combine(appData, AppFolderName);
            SettingsFilePath = Path.Combine(SettingsFolder, SettingsFileName);
            LoadSettings();
        }

        public static GlobalSettingsStore Instance => LazyInstance.Value;

        public string SettingsFolder { get; }

        public string SettingsFilePath { get; }

        public GlobalSettings Settings { get; private set; } = new GlobalSettings();

        /// <summary>
        /// Returns false and keeps the current Settings when the file is missing, blank, fails to
        /// parse, or holds the JSON literal null.
        /// </summary>
        public bool LoadSettings()
        {
            try
            {
                if (!File.Exists(SettingsFilePath))
                {
                    return false;
                }

                var json = File.ReadAllText(SettingsFilePath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return false;
                }

                var loaded = JsonSerializer.Deserialize<GlobalSettings>(json, JsonOptions);
                if (loaded == null)
                {
                    return false;
                }

                Settings = loaded;
                return true;
            }
            catch (Exception ex)
            {
                ReportFailure("load", ex);
                return false;
            }
        }

        /// <summary>
        /// Creates the folder on first save, then overwrites the whole file with the current
        /// Settings.
        /// </summary>
        public bool SaveSettings()
        {
            try
            {
                if (!Directory.Exists(SettingsFolder))
                {
                    Directory.CreateDirectory(SettingsFolder);
                }

                var json = JsonSerializer.Serialize(Settings, JsonOptions);
                File.WriteAllText(SettingsFilePath, json);
                return true;
            }
            catch (Exception ex)
            {
                ReportFailure("save", ex);
                return false;
            }
        }

        public bool UpdateSettings(GlobalSettings updated)
        {
            // The in-memory value is replaced before saving, so it stays in effect even when the
            // save fails and false is returned.
            Settings = updated ?? throw new ArgumentNullException(nameof(updated));
            return SaveSettings();
        }

        private static void ReportFailure(string operation, Exception ex)
        {
            DiagnosticsLog.LogForced($"[settings] {operation} FAILED ({ex.GetType().Name}: {ex.Message}) — running with default settings for this session.");
            // The flag is set before the write is attempted. If no drawing is active, the notice
            // is skipped and will not be shown later in the session.
            if (_failureReported)
            {
                return;
            }

            _failureReported = true;
            try
            {
                HostServices.App.ActiveDocument?.Editor.WriteMessage("\n[RENRAVO] Your saved settings could not be read, so default settings are in use for this session. Your drawings are unaffected.");
            }
            catch
            {
            }
        }
    }
}
