/*
 * Declares attaching a ribbon tab from a definition and an icon provider factory, rebuilding and
 * detaching it, and controlling and dumping diagnostics logging.
 */
using System;
using App.Licensing;

namespace BatchLayoutGeneratorPro.Abstractions
{
    /// <summary>
    /// Narrow AutoCAD ribbon abstraction.
    /// </summary>
    public interface IRibbonHost
    {
        bool IsBuilt { get; }
        bool VerboseLogging { get; set; }
        string DiagnosticsLogPath { get; }
        void Attach(
            RibbonTabDefinition definition,
            Func<IIconProvider> iconFactoryResolver);
        void Rebuild();
        void Detach();
        void DumpDiagnostics();
    }
}
