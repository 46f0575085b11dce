namespace BatchLayoutGeneratorPro.Abstractions
{
    /// <summary>
    /// Point-in-time result of an update-availability check.
    /// </summary>
    public sealed class UpdateInfo
    {
        /// <summary>
        /// The named defaults describe a successful check with nothing extra to report, so callers
        /// need to pass only the availability flag and the two versions.
        /// </summary>
        public UpdateInfo(
            bool isUpdateAvailable,
            string? currentVersion,
            string? latestVersion,
            string? downloadUrl = null,
            string? releaseNotes = null,
            bool checkSucceeded = true,
            bool infoUnavailable = false,
            bool requiresReinstall = false,
            string? releasedDate = null)
        {
            // CheckSucceeded and InfoUnavailable are independent flags, and the constructor does
            // not stop both from being true at once.
            IsUpdateAvailable = isUpdateAvailable;
            CurrentVersion = currentVersion;
            LatestVersion = latestVersion;
            DownloadUrl = downloadUrl;
            ReleaseNotes = releaseNotes;
            CheckSucceeded = checkSucceeded;
            InfoUnavailable = infoUnavailable;
            RequiresReinstall = requiresReinstall;
            // The release date is kept as the raw string the source reported and is never parsed
            // here.
            ReleasedDate = releasedDate;
        }

        /// <summary>True when a newer release was reported.</summary>
        public bool IsUpdateAvailable { get; }

        /// <summary>The version currently running.</summary>
        public string? CurrentVersion { get; }

        /// <summary>The latest version reported by the update source.</summary>
        public string? LatestVersion { get; }

        /// <summary>Download URL for the update package. Null when unavailable.</summary>
        public string? DownloadUrl { get; }

        /// <summary>Release notes. Null when unavailable.</summary>
        public string? ReleaseNotes { get; }

        /// <summary>False when the check itself could not be performed.</summary>
        public bool CheckSucceeded { get; }

        /// <summary>
        /// True when update information was unavailable.</summary>
        public bool InfoUnavailable { get; }

        /// <summary>
        /// True when the update requires a reinstall.
        /// </summary>
        public bool RequiresReinstall { get; }

        /// <summary>
        /// Release date reported by the update source, if any.
        /// </summary>
        public string? ReleasedDate { get; }
    }
}
