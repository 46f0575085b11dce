/*
 * These tests run the manifest update checker against a server on this machine. They check how the
 * manifest version and min_supported compare with the running build, and how a broken body, an
 * HTTP error or an unused port is reported. They also check that the update command shows one
 * window. The last theory calls the private load-time throttle through reflection against a stamp
 * file under roaming application data, and it resets that stamp to now afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using App.Licensing;
using BatchLayoutGeneratorPro.Abstractions;
using BatchLayoutGeneratorPro.ViewModels;
using BatchLayoutGeneratorPro.Views;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BatchLayoutGeneratorPro.Tests
{
    /// <summary>
    /// GR_CheckUpdates' window and its checker against a manifest served on this machine (the
    /// running build is 1.0.0), and the throttle of the check at load.
    /// </summary>
    public class UpdateCheckTests
    {
        /// <summary>
        /// The asynchronous check is waited on synchronously, so the theories can stay synchronous.
        /// </summary>
        private static UpdateInfo Check(string url) => new ManifestUpdateChecker(url).CheckAsync().GetAwaiter().GetResult();

        [Theory]
        [InlineData("1.1.0", null, true, false)]
        [InlineData("1.0.0", null, false, false)]
        [InlineData(" v1.0.0.0", null, false, false)]
        [InlineData("1.0.0.1", null, true, false)]
        [InlineData("0.9", "1.0.1", false, true)]
        public void ManifestVersionIsComparedWithTheRunningBuild(string version, string minSupported, bool newer, bool reinstall)
        {
            // A null minSupported is written as the JSON literal null rather than as a quoted
            // string.
            string manifest = "{\"version\":\"" + version + "\",\"min_supported\":" + (minSupported == null ? "null" : "\"" + minSupported + "\"")
                + ",\"download\":\"http://127.0.0.1/blgp.zip\",\"notes\":\"Fixes.\",\"released\":\"2025-05-01\"}";
            using (var server = new LocalServer(200, manifest))
            {
                var info = Check(server.Url + "version/blgp.json");

                Assert.True(info.CheckSucceeded);
                Assert.False(info.InfoUnavailable);
                Assert.Equal(newer, info.IsUpdateAvailable);
                Assert.Equal(reinstall, info.RequiresReinstall);
                Assert.Equal("1.0.0", info.CurrentVersion);
                Assert.Equal(version.Trim(), info.LatestVersion);
                Assert.Equal("http://127.0.0.1/blgp.zip", info.DownloadUrl);
                Assert.Equal("2025-05-01", info.ReleasedDate);
            }

            // The command hands its window to the host (no XAML loads here, so no check runs in it).
            PluginHost.Start();
            // ShownWindows builds up across tests, so skipping the earlier count isolates the
            // window this command opens.
            int shown = AcApp.ShownWindows.Count;
            new Commands().CheckForUpdates();
            Assert.IsType<UpdateCheckWindow>(Assert.Single(AcApp.ShownWindows.Skip(shown)));
        }

        /// <summary>
        /// A malformed body with status 200 means the check failed. Status 503 means the check
        /// succeeded but the information is unavailable. Status 0 means no server runs at all.
        /// </summary>
        [Theory]
        [InlineData(200, "{\"version\": ", false, false)]      // broken body: no information
        [InlineData(503, "{\"version\":\"9.0.0\"}", true, true)] // HTTP error: information unavailable
        [InlineData(0, null, false, false)]                    // nothing listening
        public void FailedCheckReportsNoUpdate(int status, string body, bool succeeded, bool unavailable)
        {
            UpdateInfo info;
            // FreePort gives a port with nothing listening, so the connection itself fails.
            if (status == 0) info = Check("http://127.0.0.1:" + LocalServer.FreePort() + "/blgp.json");
            else using (var server = new LocalServer(status, body)) info = Check(server.Url + "blgp.json");

            Assert.False(info.IsUpdateAvailable);
            Assert.Equal(succeeded, info.CheckSucceeded);
            Assert.Equal(unavailable, info.InfoUnavailable);
        }

        /// <summary>
        /// No stamp or an unreadable stamp makes the check due. Stamps from 1 or 23 hours ago are
        /// not due, and one from 25 hours ago is due.
        /// </summary>
        [Theory]
        [InlineData(null, true)]
        [InlineData("garbage", true)]
        [InlineData("1", false)]
        [InlineData("23", false)]
        [InlineData("25", true)]
        public void CheckAtLoadIsThrottledByItsStamp(string hoursAgo, bool due)
        {
            PluginHost.Start();
            string stamp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BatchLayoutGeneratorPro", "update_check.stamp");
            File.Delete(stamp);
            if (hoursAgo != null)
                File.WriteAllText(stamp, double.TryParse(hoursAgo, out double h) ? DateTime.UtcNow.AddHours(-h).ToString("o") : hoursAgo);
            try
            {
                // Invoke returns the method's bool boxed, and it is compared with due.
                Assert.Equal(due, typeof(UpdateChecker).GetMethod("ShouldCheckForUpdates", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null));
            }
            finally { File.WriteAllText(stamp, DateTime.UtcNow.ToString("o")); }
        }
    }
}
