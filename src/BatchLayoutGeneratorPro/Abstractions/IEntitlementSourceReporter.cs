using BatchLayoutGeneratorPro.Hosting;

namespace BatchLayoutGeneratorPro.Abstractions
{
    /// <summary>
    /// Lets callers show which channel licensed the add-in without knowing the provider type.
    /// </summary>
    public interface IEntitlementSourceReporter
    {
        /// <summary>
        /// Who granted the current entitlement, or null when not granted.
        /// </summary>
        string DescribeGrantingSource();
    }
}
