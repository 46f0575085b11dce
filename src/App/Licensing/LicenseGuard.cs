/*
 * Lets a command run only when the host's license provider reports entitlement. Otherwise it
 * writes a one-line reason to the active document's command line. For NotActivated or Expired it
 * also shows a modal window, once per status for the life of the process. When no license manager
 * is registered, a fixed error line is written instead and no window appears.
 */
#nullable disable
using System.Collections.Generic;
using BatchLayoutGeneratorPro.Abstractions;
using BatchLayoutGeneratorPro.Views;

namespace App.Licensing
{
    /// <summary>
    /// Blocks commands when no valid subscription is present and tells the user why.
    /// </summary>
    /// <remarks>
    /// Each locked-window message is shown at most once per status and process; after that
    /// only the command-line message is written.
    /// </remarks>
    public static class LicenseGuard
    {
        /// <summary>
        /// Statuses whose window has already been shown. It is static and never cleared, so it
        /// lasts for the whole process.
        /// </summary>
        private static readonly HashSet<LicenseStatus> ShownStatuses = new HashSet<LicenseStatus>();

        public static bool EnsureLicensed()
        {
            // Entitled callers return at once with no message. Only the failure path reads a
            // snapshot.
            if (HostServices.License.IsEntitled())
            {
                return true;
            }
            ILicenseManager mgr = HostServices.LicenseManager;
            if (mgr == null)
            {
                // The null-conditional skips the message when no document is open; the method
                // still returns false.
                HostServices.App.ActiveDocument?.Editor.WriteMessage(
                    "\n[Error] License verification failed. Please log into Autodesk and ensure you have purchased the app.");
                return false;
            }
            // The snapshot reports the status from the stored record alone, so the reason shown
            // reflects what IsEntitled just left on disk.
            LicenseStatus status = mgr.GetSnapshot().Status;
            HostServices.App.ActiveDocument?.Editor.WriteMessage("\n" + Summary(status));
            // Called after the command-line message, so the text reason is written even when the
            // window is suppressed or fails.
            ShowOnce(status);
            return false;
        }

        private static string Summary(LicenseStatus status)
        {
            // Statuses not listed, e.g. Invalid or Error, fall through to the generic re-entry
            // message.
            switch (status)
            {
                case LicenseStatus.Expired:
                    return "GR: subscription expired — run GR_About and open the License tab to renew (https://miterio.com.ge/en/plugins/batch-layout-generator-pro).";
                case LicenseStatus.NotActivated:
                    return "GR: not activated — run GR_About and open the License tab.";
                case LicenseStatus.OfflineGrace:
                    // The day count is read from LicenseService.OfflineGraceDays, not from a
                    // constant in this class.
                    return "GR: your license could not be re-validated online for "
                        + LicenseService.OfflineGraceDays + " days — connect to the internet and try again.";
                default:
                    return "GR: license validation failed — run GR_About and open the License tab to re-enter your license key, or contact support.";
            }
        }

        private static void ShowOnce(LicenseStatus status)
        {
            string message;
            switch (status)
            {
                case LicenseStatus.NotActivated:
                    message = "Batch Layout Generator Pro is not activated on this computer.\n\nOpen the About & Contact panel on the Layout Pro ribbon, then choose the License tab to enter your licence key.";
                    break;
                case LicenseStatus.Expired:
                    message = "Your Batch Layout Generator Pro subscription has expired.\n\nOpen the About & Contact panel on the Layout Pro ribbon, then choose the License tab to renew (Buy / Renew) or enter a new licence key.";
                    break;
                // Other statuses return before touching ShownStatuses, so they never use up a
                // one-time slot.
                default:
                    return;
            }
            // Add returns false for a status already recorded, so a second Expired call writes
            // only the command-line text.
            if (!ShownStatuses.Add(status))
            {
                return;
            }
            try
            {
                // An exception from the window is swallowed. The status stays recorded, so the
                // window is not retried on the next call.
                HostServices.App.ShowModalWindow(new LicenseRequiredWindow(message));
            }
            catch
            {
            }
        }
    }
}
