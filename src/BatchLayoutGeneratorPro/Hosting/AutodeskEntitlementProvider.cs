/*
 * Answers the entitlement check by delegating to EntitlementChecker.IsLicensed, with no caching or
 * error handling here.
 */
using App.Licensing;
using BatchLayoutGeneratorPro.Abstractions;

namespace BatchLayoutGeneratorPro.Hosting
{
    public sealed class AutodeskEntitlementProvider : ILicenseProvider
    {
        public bool IsEntitled()
        {
            return EntitlementChecker.IsLicensed();
        }
    }
}
