using App.Licensing;
using BatchLayoutGeneratorPro.Abstractions;
using BatchLayoutGeneratorPro.ViewModels;
using Xunit;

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
            int before = doc.Database.Layouts().Count;

            string output = PluginHost.Run("ALL\n", () => new Commands().GenerateLayouts());

            Assert.Contains("GR: not activated", output);
            Assert.DoesNotContain("Select viewport Smart Blocks", output);
            Assert.Equal(before, doc.Database.Layouts().Count);
        }
    }
}
