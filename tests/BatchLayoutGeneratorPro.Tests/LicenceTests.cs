/*
 * Each test builds LicenseService through its non-public constructor with a server URL, a cache
 * path and a fixed clock, which puts server replies and cache age under the test's control. The
 * server is either a LocalServer answering one canned JSON body or a URL on a released port where
 * nothing listens. StoreRecord, reached by reflection, writes a record that a second service then
 * reads at the same clock. Other tests swap the host's licence manager out and back, or write App
 * Store stamps under the current user's registry key and remove them afterwards.
 */
using System;
using System.IO;
using System.Reflection;
using App.Licensing;
using BatchLayoutGeneratorPro.Abstractions;
using Microsoft.Win32;
using Xunit;

namespace BatchLayoutGeneratorPro.Tests
{
    /// <summary>
    /// The licence tab's service calls (GR_About, GR_Activate, GR_Deactivate) against a licence
    /// server on this machine that always refuses, and the rules the licence gate rests on.
    /// Every LicenseService here has its own scratch cache file; none is the running program's.
    /// </summary>
    public class LicenceTests
    {
        /// <summary>
        /// The refusal text the fake server sends; the service must show it word for word as its
        /// status message.
        /// </summary>
        private const string Refusal = "This license key was not found.";

        /// <summary>
        /// Arguments in constructor order: server URL, cache path, and a clock that always returns
        /// the given instant.
        /// </summary>
        private static LicenseService Service(string url, string cache, DateTime now) =>
            (LicenseService)Activator.CreateInstance(typeof(LicenseService), BindingFlags.Instance | BindingFlags.NonPublic,
                null, new object[] { url, cache, (Func<DateTime>)(() => now) }, null);

        /// <summary>
        /// A new GUID-named folder for each call; only the path is built here, and nothing is
        /// created.
        /// </summary>
        private static string ScratchCache() => Path.Combine(Path.GetTempPath(), "blgp-licence-" + Guid.NewGuid().ToString("N"), "license.dat");

        /// <summary>
        /// Used where a request must fail to connect at all.
        /// </summary>
        private static string Unreachable() => "http://127.0.0.1:" + LocalServer.FreePort() + "/";

        [Theory]
        [InlineData("activate")]
        [InlineData("trial")]
        public void PanelActionIsRefusedWithTheServersMessage(string action)
        {
            // The body reports neither activated nor granted and carries an error text.
            using (var server = new LocalServer(200, "{\"activated\":false,\"granted\":false,\"error\":\"" + Refusal + "\"}"))
            {
                var licence = Service(server.Url, ScratchCache(), DateTime.UtcNow);

                // The key is padded with spaces; the request checked below carries it trimmed.
                var status = action == "activate" ? licence.Activate(" BLGP-0000-1111-2222 ") : licence.StartTrial();

                Assert.Equal(LicenseStatus.Invalid, status);
                Assert.Equal(Refusal, licence.StatusMessage);
                // Exactly one request: the key is sent only for activate, and the instance name
                // always begins with "BLGP-".
                Assert.StartsWith("/" + action + ".php?" + (action == "activate" ? "license_key=BLGP-0000-1111-2222&" : "") + "instance_name=BLGP-",
                    Assert.Single(server.Requests));
                // A refusal stores nothing: the snapshot stays NotActivated and the gate stays
                // closed.
                Assert.Equal(LicenseStatus.NotActivated, licence.GetSnapshot().Status);
                Assert.False(licence.IsEntitled());
            }
        }

        [Fact]
        public void EmptyKeyIsRefusedBeforeAnyRequest()
        {
            using (var server = new LocalServer(200, "{\"activated\":false}"))
            {
                var licence = Service(server.Url, ScratchCache(), DateTime.UtcNow);

                // A key of only whitespace counts as empty.
                Assert.Equal(LicenseStatus.Invalid, licence.Activate("   "));
                Assert.Equal("Please enter a license key.", licence.StatusMessage);
                Assert.Empty(server.Requests);
            }
        }

        [Fact]
        public void UnreachableServerReadsAsError()
        {
            var licence = Service(Unreachable(), ScratchCache(), DateTime.UtcNow);

            // A connection failure gives Error, which is distinct from the Invalid status a server
            // refusal gives.
            Assert.Equal(LicenseStatus.Error, licence.Activate("BLGP-0000-1111-2222"));
            Assert.Equal("Could not reach the license server. Check your internet connection and try again.", licence.StatusMessage);
        }

        [Fact]
        public void DeactivateWithNoCachedLicenceSendsNothing()
        {
            using (var server = new LocalServer(200, "{\"deactivated\":false}"))
            {
                var licence = Service(server.Url, ScratchCache(), DateTime.UtcNow);

                // With no cached record, deactivation fails locally and sends nothing.
                Assert.False(licence.Deactivate());
                Assert.Equal("No license is activated on this machine.", licence.StatusMessage);
                var snapshot = licence.GetSnapshot();
                Assert.Equal(LicenseStatus.NotActivated, snapshot.Status);
                Assert.Null(snapshot.MaskedKey);
                Assert.Empty(server.Requests);
            }
        }

        [Theory]
        [InlineData("GR_Activate")]
        [InlineData("GR_Deactivate")]
        public void WithNoLicenceManagerTheLicenceCommandsPrintTheAppStoreNotice(string command)
        {
            // Opening a drawing makes sure the plug-in is started before its services are read.
            PluginHost.Open();
            // Kept so that the finally block can put the licence manager back.
            var manager = HostServices.LicenseManager;
            // Re-initialised with the same services but without the licence manager argument.
            HostServices.Initialize(HostServices.App, HostServices.License, HostServices.Dialogs, HostServices.Registry, HostServices.Ribbon, HostServices.Updates);
            try
            {
                var commands = new BatchLayoutGeneratorPro.ViewModels.Commands();
                string output = PluginHost.Run("", () => { if (command == "GR_Activate") commands.ActivateLicense(); else commands.DeactivateLicense(); });

                // An exact match, including the leading newline.
                Assert.Equal("\n[GR] This edition uses Autodesk App Store licensing.", output);
            }
            finally
            {
                HostServices.Initialize(HostServices.App, HostServices.License, HostServices.Dialogs, HostServices.Registry, HostServices.Ribbon, HostServices.Updates, manager);
            }
        }

        /// <summary>
        /// A record written through the service's own save path, read back by a new service at a
        /// set clock; revalidation (due after 24h) finds no server, so the offline grace decides.
        /// </summary>
        [Theory]
        [InlineData(-7.0, null, false, null)]            // clock set back past the 6h skew tolerance
        [InlineData(-5.0, null, true, LicenseStatus.Valid)]
        [InlineData(13 * 24.0, null, true, LicenseStatus.Valid)]
        [InlineData(15 * 24.0, null, false, LicenseStatus.OfflineGrace)]
        [InlineData(1.0, -1, false, LicenseStatus.Expired)]
        public void CachedRecordFollowsSkewAndGraceWindows(double hoursSinceValidated, int? expiresInDays, bool entitled, LicenseStatus? snapshot)
        {
            // Cases: a record validated 7h in the future is past the 6h tolerance and refused; 5h
            // in the future is accepted; 13 days old is past the 24h revalidation, which fails,
            // but still inside grace and Valid; 15 days old reads OfflineGrace yet is not
            // entitled; a record expired one day ago is Expired.
            string cache = ScratchCache(), url = Unreachable();
            DateTime now = DateTime.UtcNow;
            try
            {
                // Arguments: key, instance id, status, expiry (300 days ahead by default), last
                // validation time set that many hours before now, and two nulls.
                typeof(LicenseService).GetMethod("StoreRecord", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(
                    Service(url, cache, now),
                    new object[] { "BLGP-0000-1111-2222", "instance-1", "active", now.AddDays(expiresInDays ?? 300), now.AddHours(-hoursSinceValidated), null, null });

                // A second service reads the record back from disk, so nothing is carried over in
                // memory.
                var licence = Service(url, cache, now);

                Assert.Equal(entitled, licence.IsEntitled());
                // A null snapshot means the status is not checked for that case.
                if (snapshot != null) Assert.Equal(snapshot, licence.GetSnapshot().Status);
            }
            finally { Directory.Delete(Path.GetDirectoryName(cache), true); }
        }

        [Fact]
        public void InstanceNotFoundAtRevalidationClearsTheCachedRecord()
        {
            string cache = ScratchCache();
            DateTime now = DateTime.UtcNow;
            using (var server = new LocalServer(200, "{\"valid\":false,\"error\":\"Instance not found.\"}"))
            {
                // Last validated 25h ago with no expiry, so revalidation is due at once and
                // reaches this server.
                typeof(LicenseService).GetMethod("StoreRecord", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(
                    Service(server.Url, cache, now),
                    new object[] { "BLGP-0000-1111-2222", "instance-1", "active", null, now.AddHours(-25), null, null });

                var licence = Service(server.Url, cache, now);

                Assert.False(licence.IsEntitled());
                // LocalServer records path plus form body, so this checks the posted key and
                // instance id.
                Assert.Equal("/validate.php?license_key=BLGP-0000-1111-2222&instance_id=instance-1", Assert.Single(server.Requests));
                // The refusal deletes the cache file itself; its folder is removed afterwards.
                Assert.False(File.Exists(cache));
                Assert.Equal(LicenseStatus.NotActivated, licence.GetSnapshot().Status);
            }
            Directory.Delete(Path.GetDirectoryName(cache), true);
        }

        /// <summary>
        /// The App Store check finds no signed-in user here, so it falls back to its cached stamp;
        /// only refusing stamps are written (a stamp it would accept would open the gate).
        /// </summary>
        [Theory]
        [InlineData(15 * 24.0)]  // older than the 14 offline days
        [InlineData(-7.0)]       // in the future past the 6h tolerance
        public void AppStoreCacheRefusesStaleOrFutureStamps(double hoursAgo)
        {
            // A stamp hoursAgo hours before now; -7 puts it 7h in the future.
            using (var key = Registry.CurrentUser.CreateSubKey(EntitlementChecker.RegistryKeyPath))
                key.SetValue(EntitlementChecker.LastValidated, DateTime.UtcNow.AddHours(-hoursAgo).ToString("O"));
            try
            {
                Assert.False(EntitlementChecker.IsLicensed());
            }
            finally
            {
                // DeleteValue with false does not throw if the value is already missing.
                using (var key = Registry.CurrentUser.OpenSubKey(EntitlementChecker.RegistryKeyPath, true))
                    key.DeleteValue(EntitlementChecker.LastValidated, false);
            }
        }
    }
}
