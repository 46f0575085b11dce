using System;
using App.Licensing;

namespace BatchLayoutGeneratorPro.Abstractions
{
    /// <summary>
    /// Narrow AutoCAD ribbon abstraction.
    /// </summary>
    public interface IRibbonHost
    {
        /// <summary>
        /// Attach takes a resolver, not an icon provider, so icons can be fetched again when
        /// Rebuild runs.
        /// </summary>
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
