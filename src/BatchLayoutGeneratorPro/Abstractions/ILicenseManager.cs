/*
 * Declares license states and a manager that activates by key, starts a trial, deactivates,
 * validates, and reports a status message or snapshot.
 */
using BatchLayoutGeneratorPro.Hosting;

namespace BatchLayoutGeneratorPro.Abstractions
{
    public enum LicenseStatus
    {
        NotActivated,
        Valid,
        Invalid,
        Expired,
        OfflineGrace,
        Error
    }

    public interface ILicenseManager
    {
        LicenseStatus Activate(string key);
        LicenseStatus StartTrial();
        bool Deactivate();
        LicenseStatus Validate();
        string StatusMessage { get; }
        bool SupportsTrial { get; }
        LicenseSnapshot GetSnapshot();
    }
}
