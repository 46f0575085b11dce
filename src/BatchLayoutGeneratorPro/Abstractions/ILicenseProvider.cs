namespace BatchLayoutGeneratorPro.Abstractions
{
    /// <summary>
    /// Implementations may throw; DirectChannelLicenseProvider treats a throw as not entitled.
    /// </summary>
    public interface ILicenseProvider
    {
        /// <summary>
        /// Whether the host has an active lease.
        /// </summary>
        bool IsEntitled();
    }
}
