using System.Runtime.CompilerServices;
using System.Windows;
using BatchLayoutGeneratorPro.Abstractions;
using ZwSoft.ZwCAD.Runtime;

[assembly: ExtensionApplication(typeof(BatchLayoutGeneratorPro.Hosting.ZwCadPluginApplication))]

namespace BatchLayoutGeneratorPro.Hosting;

/// <summary>
/// ZwCAD <see cref="IExtensionApplication"/> entrypoint. Activated via the
/// <c>[assembly: ExtensionApplication]</c> attribute.
/// </summary>
public sealed class ZwCadPluginApplication : IExtensionApplication
{
    /// <summary>Plugin entrypoint — wires up the per-family services.</summary>
    public void Initialize()
    {
        // Logger configured first so HostServices.Initialize can emit logs.
        Logger.LogFilePath = UI.Ribbon.ZwCadRibbonBuilder.LogFilePath;
        // Runs before the JSON probes so their results reach the configured log file.
        LoggerConfigurator.Apply();
        // Kept before HostServices.Initialize so a JSON load failure surfaces before any services
        // are wired.
        RunLoadTimeJsonProbes();

        // One PluginState instance serves as both state and hostInvariants; do not split it into
        // two objects.
        var state = new PluginState();
        HostServices.Initialize(
            hostApp: new ZwCadHostApp(),
            state: state,
            dialogService: new ZwCadDialogService(),
            registryStore: new HkcuRegistryStore(),
            ribbonService: UI.Ribbon.ZwCadRibbonBuilder.Instance,
            layoutOpsHost: new ZwCadLayoutOpsHost(null),
            // HostAbstractions invariants — per-family impl.
            hostInvariants: state);

        // Context menu hook — registered at application launch.
        UI.ContextMenuManager.Instance.Register();

        // The icon provider is passed as a lambda so the configured theme is read when icons are
        // needed, not fixed at load.
        UI.Ribbon.ZwCadRibbonBuilder.Instance.Attach(
            UI.Icons.AcadPrefix.Detect(),
            () => UI.Icons.IconProvider.ForTheme(Config.ConfigManager.GetInstance().GetCurrent().IconTheme));

        // Called last, after every service, menu and ribbon hook is in place.
        PluginStartup.Complete();
    }

    /// <summary>
    /// JSON probes — kept on a separate NoInlining method so the
    /// JIT doesn't transitively resolve any <c>System.Text.Json</c> assembly
    /// references included in the parent <c>Initialize</c> method body.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunLoadTimeJsonProbes()
    {
        // Three-context JSON load probe.
        SystemTextJsonLoadProbe.RunAll("ZWCAD");

        // JSON deserialization self-test.
        ZwCadDiagnostics.RunJsonSelfTest();
    }

    /// <summary>Plugin teardown.</summary>
    public void Terminate()
    {
        // Ribbon teardown first so subsequent ContextMenuManager work doesn't
        // reference a half-detached ribbon.
        UI.Ribbon.ZwCadRibbonBuilder.Instance.Detach();
        // Unregister the right-click context menu attached at Initialize.
        UI.ContextMenuManager.Instance.Unregister();
    }
}
