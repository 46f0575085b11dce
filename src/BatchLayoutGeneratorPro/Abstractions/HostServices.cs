using System;

namespace BatchLayoutGeneratorPro.Abstractions
{
    /// <summary>
    /// Static service locator populated once by the host's IExtensionApplication.Initialize.
    /// </summary>
    public static class HostServices
    {
        /// <summary>
        /// These fields are set only in Initialize. Until then, every required accessor throws
        /// instead of returning null.
        /// </summary>
        private static IHostApp? _app;
        private static ILicenseProvider? _license;
        private static IDialogService? _dialogs;
        private static IRegistryStore? _registry;
        private static IRibbonHost? _ribbon;
        private static IUpdateChecker? _updates;
        /// <summary>
        /// Optional—see <see cref="ILicenseManager"/>. Null when the host provides none.
        /// </summary>
        private static ILicenseManager? _licenseManager;
        /// <summary>Host execution environment.</summary>
        public static IHostApp App => _app ?? throw NotInitialized(nameof(App));
        /// <summary>License state provider.</summary>
        public static ILicenseProvider License => _license ?? throw NotInitialized(nameof(License));
        /// <summary>Dialog abstraction.</summary>
        public static IDialogService Dialogs => _dialogs ?? throw NotInitialized(nameof(Dialogs));
        /// <summary>Persistent registry store.</summary>
        public static IRegistryStore Registry => _registry ?? throw NotInitialized(nameof(Registry));
        /// <summary>Toolbar/ribbon button integration.</summary>
        public static IRibbonHost Ribbon => _ribbon ?? throw NotInitialized(nameof(Ribbon));
        /// <summary>Update availability checker.</summary>
        public static IUpdateChecker Updates => _updates ?? throw NotInitialized(nameof(Updates));

        /// <summary>
        /// Full license lifecycle authority. May be null—callers
        /// must handle that rather than assume it's wired.
        /// </summary>
        public static ILicenseManager? LicenseManager => _licenseManager;

        /// <summary>True once the host app provider is populated.</summary>
        public static bool IsInitialized => _app is not null;

        /// <summary>
        /// Wires the shared seams—six required, a seventh optional. The required ones stay
        /// positional since a host absence of one is a genuine integration error; the optional
        /// one uses a named default.
        /// </summary>
        public static void Initialize(
            IHostApp app,
            ILicenseProvider license,
            IDialogService dialogs,
            IRegistryStore registry,
            IRibbonHost ribbon,
            IUpdateChecker updates,
            ILicenseManager? licenseManager = null)
        {
            // Each argument is checked in order, so a null partway through leaves the seams
            // assigned before it already set. IsInitialized tests only _app, so it can read true
            // after such a failed call.
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _license = license ?? throw new ArgumentNullException(nameof(license));
            _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _ribbon = ribbon ?? throw new ArgumentNullException(nameof(ribbon));
            _updates = updates ?? throw new ArgumentNullException(nameof(updates));
            // Calling Initialize again overwrites every seam, including clearing the license
            // manager when the argument is omitted.
            _licenseManager = licenseManager;
        }

        /// <summary>
        /// Builds the exception thrown when a seam is used before initialization.
        /// </summary>
        private static InvalidOperationException NotInitialized(string member)
            => new($"HostServices.{member} was used before HostServices.Initialize ran. The host's IExtensionApplication.Initialize must wire the seams first.");
    }
}
