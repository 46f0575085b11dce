using System.Runtime.CompilerServices;
using App.Licensing;
using BatchLayoutGeneratorPro.Abstractions;
using BatchLayoutGeneratorPro.UI.Ribbon;
using Autodesk.AutoCAD.Runtime;

[assembly: ExtensionApplication(typeof(BatchLayoutGeneratorPro.Hosting.AcadPluginApplication))]

namespace BatchLayoutGeneratorPro.Hosting
{
    /// <summary>
    /// AutoCAD <see cref="IExtensionApplication"/> entrypoint. Activated via the
    /// <c>[assembly: ExtensionApplication]</c> attribute.
    /// </summary>
    public sealed class AcadPluginApplication : IExtensionApplication
    {
        public void Initialize()
        {
            AssemblyResolver.Initialize();
            RunLoadTimeJsonProbes();

            // One LicenseService serves as both the key check and the licence manager.
            var licence = new LicenseService();
            HostServices.Initialize(
                new AutoCadHostApp(),
                new DirectChannelLicenseProvider(new AutodeskEntitlementProvider(), licence),
                new AcadDialogService(),
                new HkcuRegistryStore(),
                AcadRibbonBuilder.Instance,
                new ManifestUpdateChecker(),
                licence);

            // The theme is read when icons are needed, so a changed theme applies on rebuild.
            AcadRibbonBuilder.Instance.Attach(
                RibbonLayout.BuildTab(),
                () => IconThemeCatalog.FindTheme(GlobalSettingsStore.Instance.Settings.IconTheme));

            UpdateChecker.StartUpdateCheck();
        }

        /// <summary>Kept apart so the JIT resolves System.Text.Json only here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunLoadTimeJsonProbes()
        {
            JsonSelfTest.RunJsonSelfTest("AutoCAD");
        }

        public void Terminate()
        {
            AcadRibbonBuilder.Instance.Detach();
        }
    }
}
