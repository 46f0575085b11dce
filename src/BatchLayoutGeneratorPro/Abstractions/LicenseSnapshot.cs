using System;

namespace BatchLayoutGeneratorPro.Abstractions
{
    /// <summary>
    /// Point-in-time view of a license's validity.
    /// </summary>
    public sealed class LicenseSnapshot
    {
        /// <summary>
        /// Every field except Status is nullable, because a snapshot may be built before any key,
        /// expiry or activation data is known.
        /// </summary>
        public LicenseSnapshot(
            LicenseStatus status,
            string? maskedKey,
            DateTime? expiresAtUtc,
            int? activationUsage,
            int? activationLimit,
            DateTime? lastValidatedUtc,
            bool isTrial = false)
        {
            // The object is immutable: all properties are get-only and set only here.
            Status = status;
            MaskedKey = maskedKey;
            ExpiresAtUtc = expiresAtUtc;
            ActivationUsage = activationUsage;
            ActivationLimit = activationLimit;
            LastValidatedUtc = lastValidatedUtc;
            IsTrial = isTrial;
        }

        /// <summary>Current status of the license.</summary>
        public LicenseStatus Status { get; }

        /// <summary>
        /// Masked license key for display purposes.
        /// </summary>
        public string? MaskedKey { get; }

        /// <summary>UTC expiry of the license, if any.</summary>
        public DateTime? ExpiresAtUtc { get; }

        /// <summary>
        /// Number of activations consumed.
        /// </summary>
        public int? ActivationUsage { get; }

        /// <summary>
        /// Total activations permitted.
        /// </summary>
        public int? ActivationLimit { get; }

        /// <summary>UTC timestamp of the most recent validation.</summary>
        public DateTime? LastValidatedUtc { get; }

        /// <summary>True when the snapshot was evaluated in trial mode.</summary>
        public bool IsTrial { get; }
    }
}
