/*
 * Starting the plugin host must set up the shared host services with a license service and a
 * passing JSON self-test. The licensed commands are then run without an entitlement. Each must
 * print the refusal, stop before its viewport prompt and add no layouts, and the process must end
 * up with one license window.
 */
using System.Linq;
using System.Text.RegularExpressions;
using App.Licensing;
using BatchLayoutGeneratorPro.Abstractions;
using BatchLayoutGeneratorPro.ViewModels;
using BatchLayoutGeneratorPro.Views;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BatchLayoutGeneratorPro.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadWiresTheServicesAndPassesTheJsonSelfTest()
        {
            PluginHost.Start();

            Assert.True(HostServices.IsInitialized);
            Assert.IsType<LicenseService>(HostServices.LicenseManager);
            Assert.True(JsonSelfTest.GetSelfTestPassed());
        }

        [Fact]
        public void LicensedCommandIsRefusedWithoutEntitlement()
        {
            var doc = PluginHost.Open();
            // The layout count is taken before the run, so the later comparison proves that
            // neither refused command created a layout.
            int before = doc.Database.Layouts().Count;

            // Both commands run inside one capture, so the returned output must hold both
            // refusals.
            string output = PluginHost.Run("ALL\n", () => { new Commands().GenerateLayouts(); new Commands().ShowLayoutManager(); });

            // Two matches means one refusal for each command.
            Assert.Equal(2, Regex.Matches(output, "GR: not activated").Count);
            // A missing prompt shows that the commands stopped before asking for any selection.
            Assert.DoesNotContain("Select viewport Smart Blocks", output);
            Assert.Equal(before, doc.Database.Layouts().Count);
            // Shown once per status and process: by these refusals, or already by an earlier test's.
            Assert.Single(AcApp.ShownWindows.OfType<LicenseRequiredWindow>(), w => ((string)w.DataContext).Contains("not activated"));
        }
    }
}
