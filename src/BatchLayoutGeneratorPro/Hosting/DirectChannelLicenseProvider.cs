using System;
using BatchLayoutGeneratorPro.Abstractions;

namespace BatchLayoutGeneratorPro.Hosting
{
    /// <summary>Which channel granted the lease.</summary>
    public enum EntitlementSource
    {
        /// <summary>Lease NOT granted by either branch (both ran and returned false).</summary>
        None,
        /// <summary>Autodesk App Store entitlement was the winning branch.</summary>
        AutodeskAppStore,
        /// <summary>License-key grant was the winning branch.</summary>
        LicenseKey,
    }

    /// <summary>
    /// Grants through the App Store entitlement first and falls back to the license key, recording
    /// which one answered.
    /// </summary>
    public sealed class DirectChannelLicenseProvider
        : ILicenseProvider, IEntitlementSourceReporter
    {
        private readonly ILicenseProvider _entitlement;
        private readonly ILicenseProvider _key;

        public DirectChannelLicenseProvider(
            ILicenseProvider entitlement, ILicenseProvider key)
        {
            _entitlement = entitlement
                ?? throw new ArgumentNullException(nameof(entitlement));
            _key = key
                ?? throw new ArgumentNullException(nameof(key));
        }

        /// <summary>
        /// Order matters: when both channels would grant, the result is always reported as the App
        /// Store. A throwing provider counts as not granted.
        /// </summary>
        public bool IsEntitled()
        {
            if (SafeCheck(_entitlement))
            {
                LastGrantedBy = EntitlementSource.AutodeskAppStore;
                return true;
            }

            if (SafeCheck(_key))
            {
                LastGrantedBy = EntitlementSource.LicenseKey;
                return true;
            }

            LastGrantedBy = EntitlementSource.None;
            return false;
        }

        /// <summary>
        /// Re-runs the full check rather than trusting the last result, so it also refreshes
        /// LastGrantedBy. Any failure yields null, the same as not granted.
        /// </summary>
        public string DescribeGrantingSource()
        {
            try
            {
                if (!IsEntitled())
                    return null;
                return LastGrantedBy == EntitlementSource.AutodeskAppStore
                    ? "Licensed via Autodesk App Store"
                    : "Licensed by key";
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Which branch granted the most recent <see cref="IsEntitled"/>
        /// call. Only meaningful AFTER that call.
        /// </summary>
        public EntitlementSource LastGrantedBy { get; private set; }

        /// <summary>
        /// Turns an exception from either provider into a refusal so one broken channel cannot stop
        /// the other from being tried.
        /// </summary>
        private static bool SafeCheck(ILicenseProvider provider)
        {
            try { return provider.IsEntitled(); }
            catch { return false; }
        }
    }
}
