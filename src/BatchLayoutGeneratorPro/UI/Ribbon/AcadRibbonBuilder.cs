/*
 * Keeps a plugin tab on the AutoCAD ribbon. Attach stores a tab definition and an icon-provider
 * factory, then either builds the tab at once or, if the ribbon control does not exist yet, waits
 * on ComponentManager.ItemInitialized. Attach also arms three backstops: the first idle pass with
 * a live ribbon, document activation until the tab is present, and WSCURRENT changes. Every
 * backstop calls BuildTab, which returns early when the tab id is already on the ribbon. Buttons
 * share one dispatcher that either opens a URL or sends a command string to the active document.
 * Routine logging to a temp-folder file is gated by VerboseLogging, while exception records are
 * always written and echoed to the command line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Controls;
using System.Windows.Input;
using App.Licensing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Windows;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BatchLayoutGeneratorPro.UI.Ribbon
{
    /// <summary>
    /// Process-wide singleton that places the tab described by a RibbonTabDefinition on the AutoCAD ribbon
    /// and keeps it there through ribbon creation, document switches and workspace changes.
    /// </summary>
    public sealed class AcadRibbonBuilder : BatchLayoutGeneratorPro.Abstractions.IRibbonHost
    {
        /// <summary>
        /// Single shared instance with a private constructor, so all event subscriptions, flags and
        /// the attached definition live in this one object.
        /// </summary>
        public static AcadRibbonBuilder Instance { get; } = new AcadRibbonBuilder();
        /// <summary>
        /// One fixed file in the user's temp folder that any process running this code appends to,
        /// which is why each line carries the process id.
        /// </summary>
        public static readonly string LogFilePath = Path.Combine(Path.GetTempPath(), "GR_RibbonBuilder.log");

        /// <summary>
        /// Captured once when the type initialises and stamped on every log line, so entries from
        /// different processes in the shared file can be told apart.
        /// </summary>
        private static readonly int _pid = Process.GetCurrentProcess().Id;

        /// <summary>
        /// On at startup only when the environment variable is exactly "1" (ordinal comparison); it
        /// can be changed at runtime here or through the IRibbonHost interface.
        /// </summary>
        public static bool VerboseLogging { get; set; } =
            string.Equals(Environment.GetEnvironmentVariable("GR_RIBBON_VERBOSE"), "1", StringComparison.Ordinal);

        private AcadRibbonBuilder()
        {
        }

        /// <summary>
        /// Set by Attach and cleared by Detach; BuildTab and RemoveTab do nothing while it is null.
        /// </summary>
        private RibbonTabDefinition _definition;
        /// <summary>
        /// Invoked on each BuildTab that actually creates the tab, so a fresh icon provider is
        /// obtained per build rather than once at attach time.
        /// </summary>
        private Func<IIconProvider> _resolveIconFactory;
        /// <summary>
        /// True while OnRibbonItemInitialized is subscribed; it stops a repeated Attach from
        /// subscribing the handler twice.
        /// </summary>
        private bool _waitingForRibbon;

        /// <summary>
        /// Queries the live ribbon instead of a cached flag, so it turns false again if the tab is
        /// removed from the ribbon after being built.
        /// </summary>
        public bool IsBuilt =>
            _definition != null && Autodesk.Windows.ComponentManager.Ribbon?.FindTab(_definition.Id) != null;

        bool BatchLayoutGeneratorPro.Abstractions.IRibbonHost.VerboseLogging
        {
            get => VerboseLogging;
            set => VerboseLogging = value;
        }

        string BatchLayoutGeneratorPro.Abstractions.IRibbonHost.DiagnosticsLogPath => LogFilePath;

        /// <summary>
        /// May be called more than once: the flags keep each event from being subscribed twice, but
        /// a tab whose id is already on the ribbon is not rebuilt from a new definition.
        /// </summary>
        public void Attach(RibbonTabDefinition definition, Func<IIconProvider> iconFactoryResolver)
        {
            try
            {
                // The null checks run inside the try, so a null argument is logged and reported on
                // the command line rather than thrown to the caller.
                _definition = definition ?? throw new ArgumentNullException(nameof(definition));
                _resolveIconFactory = iconFactoryResolver ?? throw new ArgumentNullException(nameof(iconFactoryResolver));

                Log($"Attach called (CLR {Environment.Version}, ribbon present={Autodesk.Windows.ComponentManager.Ribbon != null})");
                LogSystemTextJsonIdentity();

                // No ribbon control exists yet, so building is impossible now and is deferred to
                // the ItemInitialized handler.
                if (Autodesk.Windows.ComponentManager.Ribbon == null)
                {
                    Log("Ribbon==null -> waiting on ItemInitialized");
                    if (!_waitingForRibbon)
                    {
                        Autodesk.Windows.ComponentManager.ItemInitialized += OnRibbonItemInitialized;
                        _waitingForRibbon = true;
                    }
                }
                else
                {
                    BuildTab();
                }

                // The backstops are armed in both branches, so a tab that is lost after the first
                // build still gets later chances to be re-created.
                if (!_idleBackstopArmed)
                {
                    Application.Idle += OnApplicationIdle;
                    _idleBackstopArmed = true;
                }

                if (!_docActivatedArmed)
                {
                    Application.DocumentManager.DocumentActivated += OnDocumentActivated;
                    _docActivatedArmed = true;
                }

                if (!_watchingWorkspace)
                {
                    Application.SystemVariableChanged += OnSystemVariableChanged;
                    _watchingWorkspace = true;
                }
            }
            catch (System.Exception ex)
            {
                LogException(nameof(Attach), ex);
            }
        }

        /// <summary>
        /// Removing first is required because BuildTab skips any tab whose id is already present,
        /// so a plain BuildTab would not pick up a changed definition.
        /// </summary>
        public void Rebuild()
        {
            try
            {
                Log("Rebuild requested (remove + build)");
                RemoveTab();
                BuildTab();
            }
            catch (System.Exception ex)
            {
                LogException(nameof(Rebuild), ex);
            }
        }

        /// <summary>
        /// Unsubscribes only handlers whose flag shows they are attached, then removes the tab
        /// while _definition is still set, since RemoveTab needs its id; clearing the fields
        /// afterwards makes any later BuildTab abort.
        /// </summary>
        public void Detach()
        {
            try
            {
                Log("Detach called");
                if (_waitingForRibbon)
                {
                    Autodesk.Windows.ComponentManager.ItemInitialized -= OnRibbonItemInitialized;
                    _waitingForRibbon = false;
                }
                if (_idleBackstopArmed)
                {
                    Application.Idle -= OnApplicationIdle;
                    _idleBackstopArmed = false;
                }
                if (_docActivatedArmed)
                {
                    Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
                    _docActivatedArmed = false;
                }
                if (_watchingWorkspace)
                {
                    Application.SystemVariableChanged -= OnSystemVariableChanged;
                    _watchingWorkspace = false;
                }
                RemoveTab();
                _definition = null;
                _resolveIconFactory = null;
            }
            catch (System.Exception ex)
            {
                LogException(nameof(Detach), ex);
            }
        }

        private void OnRibbonItemInitialized(object? sender, RibbonItemEventArgs e)
        {
            try
            {
                // ItemInitialized can fire before the ribbon control exists; in that case the
                // handler stays subscribed and waits for a later event.
                if (Autodesk.Windows.ComponentManager.Ribbon == null)
                {
                    return;
                }

                // Unsubscribing before building makes this a one-shot handler.
                Autodesk.Windows.ComponentManager.ItemInitialized -= OnRibbonItemInitialized;
                _waitingForRibbon = false;
                Log("ItemInitialized fired, ribbon now present");
                BuildTab();
            }
            catch (System.Exception ex)
            {
                LogException(nameof(OnRibbonItemInitialized), ex);
            }
        }

        // One-shot backstop: waits for the first idle pass with a live ribbon control, then builds the tab if needed.
        private bool _idleBackstopArmed;
        /// <summary>
        /// Limits the null-ribbon message to a single log line, because Idle can fire many times
        /// before the ribbon exists.
        /// </summary>
        private bool _idleNullRibbonLogged;
        private void OnApplicationIdle(object? sender, System.EventArgs e)
        {
            try
            {
                if (Autodesk.Windows.ComponentManager.Ribbon == null)
                {
                    if (!_idleNullRibbonLogged)
                    {
                        Log("Idle backstop fired -> ribbon control still null, staying armed");
                        _idleNullRibbonLogged = true;
                    }
                    return;
                }

                // Disarms on the first idle pass that has a ribbon, whether or not the tab was
                // missing; BuildTab itself decides whether any work is needed.
                Application.Idle -= OnApplicationIdle;
                _idleBackstopArmed = false;
                Log(IsBuilt ? "Idle backstop fired -> tab already present, nothing to do" : "Idle backstop fired -> tab missing, building");
                BuildTab();
                LogTabInventory("idle-backstop");
            }
            catch (System.Exception ex)
            {
                LogException(nameof(OnApplicationIdle), ex);
            }
        }

        // Stays armed until the tab is present after a document activation.
        private bool _docActivatedArmed;
        private void OnDocumentActivated(object? sender, DocumentCollectionEventArgs e)
        {
            try
            {
                Log(IsBuilt ? "DocumentActivated fired -> tab already present" : "DocumentActivated fired -> tab missing, building");
                BuildTab();

                // IsBuilt is checked again after building: if the tab still did not appear, the
                // handler stays subscribed and the next activation tries again.
                if (IsBuilt && _docActivatedArmed)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
                    _docActivatedArmed = false;
                    Log("DocumentActivated backstop disarmed (tab present)");
                }
            }
            catch (System.Exception ex)
            {
                LogException(nameof(OnDocumentActivated), ex);
            }
        }

        private bool _watchingWorkspace;
        private void OnSystemVariableChanged(object? sender, SystemVariableChangedEventArgs e)
        {
            try
            {
                // Only workspace switches are handled; every other system variable change returns
                // immediately.
                if (!string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                Log("WSCURRENT changed -> rebuild");
                // BuildTab skips the work when the tab is still present.
                BuildTab();
            }
            catch (System.Exception ex)
            {
                LogException(nameof(OnSystemVariableChanged), ex);
            }
        }

        /// <summary>
        /// Returns without changes when the ribbon is absent, nothing is attached, or a tab with
        /// the definition's id already exists, so every handler can call it repeatedly.
        /// </summary>
        private void BuildTab()
        {
            try
            {
            Log("BuildTab start");

            RibbonControl? ribbon = Autodesk.Windows.ComponentManager.Ribbon;

            if (ribbon == null)
            {
                Log("BuildTab abort: ComponentManager.Ribbon is null");
                return;
            }

            if (_definition == null || _resolveIconFactory == null)
            {
                Log("BuildTab abort: not attached (definition or icon factory is null)");
                return;
            }

            RibbonTabDefinition def = _definition;
            // Presence is judged by id alone, so an existing tab with the same id but different
            // contents is left as it is.
            bool alreadyPresent = ribbon.FindTab(def.Id) != null;
            Log($"FindTab existing? {alreadyPresent}");

            if (alreadyPresent)
            {
                return;
            }

            // The factory is resolved only after the early exits, so it is not called when nothing
            // will be built.
            IIconProvider icons = _resolveIconFactory();

            var tab = new RibbonTab
            {
                Title = def.Label,
                Id = def.Id,
                IsVisible = true
            };

            foreach (RibbonPanelDefinition panelDef in def.Panels)
            {
                // A panel without an id gets one from the tab id plus its label with spaces
                // removed and upper-cased; for tab id "T" and label "Page Setup", the id becomes
                // "T_PANEL_PAGESETUP".
                var panelSource = new RibbonPanelSource
                {
                    Title = panelDef.Label,
                    Id = string.IsNullOrEmpty(panelDef.Id)
                        ? def.Id + "_PANEL_" + panelDef.Label.Replace(" ", string.Empty).ToUpperInvariant()
                        : panelDef.Id
                };

                // Each panel source has at most one row panel, which collects all non-large
                // buttons; it is created lazily on the first standard button and is never reset,
                // so a large button between standard ones does not start a second row.
                RibbonRowPanel currentRow = null;
                foreach (RibbonButtonDefinition itemDef in panelDef.Buttons)
                {
                    // A non-null DropDownItems list, even an empty one, makes the item a split
                    // button.
                    RibbonItem ribbonItem = itemDef.DropDownItems != null
                        ? CreateSplitButton(itemDef, icons)
                        : CreateButton(itemDef, icons);

                    // Large items go directly into the panel source; every other size goes into
                    // the shared row panel.
                    if (itemDef.Size == ToggleState.Large)
                    {
                        panelSource.Items.Add(ribbonItem);
                    }
                    else
                    {
                        if (currentRow == null)
                        {
                            currentRow = new RibbonRowPanel();
                            panelSource.Items.Add(currentRow);
                        }
                        else
                        {
                            // A row break goes before each item except the first, so each standard
                            // button sits on its own line within the row panel.
                            currentRow.Items.Add(new RibbonRowBreak());
                        }
                        currentRow.Items.Add(ribbonItem);
                    }
                }

                // Each panel source is wrapped in a visible RibbonPanel and added in definition
                // order.
                tab.Panels.Add(new RibbonPanel { Source = panelSource, IsVisible = true });
            }

            Log($"adding tab, panels={def.Panels.Count}");
            ribbon.Tabs.Add(tab);

            // Explicit layout pass so the new tab's visuals are materialised right away.
            try
            {
                ribbon.UpdateLayout();
                Log("ribbon.UpdateLayout() called");
            }
            catch (System.Exception layoutEx)
            {
                // A layout failure is only logged, not passed to LogException, so it neither
                // aborts the build nor shows on the command line.
                Log("ribbon.UpdateLayout() failed: " + layoutEx.GetType().Name + ": " + layoutEx.Message);
            }

            // Re-reading the tab confirms that Tabs.Add took effect; the result is only logged,
            // and the armed backstops provide any further attempts.
            if (ribbon.FindTab(def.Id) != null)
            {
                Log("tab added OK");
            }
            else
            {
                Log("tab did not stick (FindTab returned null immediately after Tabs.Add)");
            }

            LogTabInventory("post-add");
            }
            catch (System.Exception ex)
            {
                LogException(nameof(BuildTab), ex);
            }
        }

        /// <summary>
        /// Called by Rebuild and Detach; it has no try of its own and relies on their catch blocks.
        /// </summary>
        private void RemoveTab()
        {
            RibbonControl? ribbon = Autodesk.Windows.ComponentManager.Ribbon;

            if (ribbon == null || _definition == null)
            {
                return;
            }

            RibbonTab? existing = ribbon.FindTab(_definition.Id);

            if (existing != null)
            {
                ribbon.Tabs.Remove(existing);
                Log("RemoveTab: existing tab removed");
            }
        }

        private static RibbonButton CreateButton(RibbonButtonDefinition def, IIconProvider icons)
        {
            // Each tile resolves its own icon theme when set, otherwise uses the tab-wide provider.
            bool isLarge = def.Size == ToggleState.Large;
            IIconProvider tileIcons = def.IconTheme != null
                ? IconThemeCatalog.FindTheme(def.IconTheme.Value)
                : icons;

            // Both images come from the same icon key at 16 and 32 pixels. The definition itself
            // is the command parameter, and RibbonCommandDispatcher reads it back when the button
            // is clicked.
            var button = new RibbonButton
            {
                Id = def.Id,
                Text = def.Label,
                ShowText = true,
                ShowImage = true,
                Image = tileIcons.GetIcon(def.Icon, 16),
                LargeImage = tileIcons.GetIcon(def.Icon, 32),
                Size = isLarge ? RibbonItemSize.Large : RibbonItemSize.Standard,
                Orientation = isLarge ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal,
                CommandHandler = RibbonCommandDispatcher.Instance,
                CommandParameter = def
            };

            // The tooltip's command line shows the command token, falling back to the URL for link
            // buttons.
            var toolTip = new RibbonToolTip
            {
                Title = def.SingleLineLabel,
                Content = def.ToolTip,
                Command = def.CommandToken ?? def.Url,
                IsHelpEnabled = false
            };

            // Help is switched on only when ResolveHelpUri finds the help file; otherwise the
            // tooltip keeps IsHelpEnabled false.
            Uri helpUri = ResolveHelpUri(def.ResolvedToken);
            if (helpUri != null)
            {
                toolTip.HelpSource = helpUri;
                toolTip.IsHelpEnabled = true;
            }

            button.ToolTip = toolTip;

            return button;
        }

        private const string HelpFileName = "Batch_Layout_Generator_Help.html";

        /// <summary>
        /// Builds a drop-down whose parent shows its own label and icon but has no CommandHandler;
        /// each child is a full CreateButton with its own command.
        /// </summary>
        private static RibbonSplitButton CreateSplitButton(RibbonButtonDefinition def, IIconProvider icons)
        {
            bool isLarge = def.Size == ToggleState.Large;
            // A per-tile icon theme overrides the tab-wide provider, as for a plain button.
            IIconProvider tileIcons = def.IconTheme != null
                ? IconThemeCatalog.FindTheme(def.IconTheme.Value)
                : icons;

            // With IsSplit false, the whole button opens the list rather than acting as a separate
            // command. With synchronisation off, picking a child does not change what the parent
            // displays.
            var splitButton = new RibbonSplitButton
            {
                Id = def.Id,
                Text = def.Label,
                ShowText = true,
                ShowImage = true,
                Image = tileIcons.GetIcon(def.Icon, 16),
                LargeImage = tileIcons.GetIcon(def.Icon, 32),
                Size = isLarge ? RibbonItemSize.Large : RibbonItemSize.Standard,
                Orientation = isLarge ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal,
                IsSplit = false,
                IsSynchronizedWithCurrentItem = false,
                ListStyle = RibbonSplitButtonListStyle.List
            };

            foreach (RibbonButtonDefinition childDef in def.DropDownItems)
            {
                // Children receive the tab-wide provider, not the parent's tileIcons, so a parent
                // IconTheme does not carry over; a child's own IconTheme still applies inside
                // CreateButton.
                splitButton.Items.Add(CreateButton(childDef, icons));
            }

            var toolTip = new RibbonToolTip
            {
                Title = def.SingleLineLabel,
                Content = def.ToolTip,
                Command = def.CommandToken ?? def.Url,
                IsHelpEnabled = false
            };

            Uri helpUri = ResolveHelpUri(def.ResolvedToken);
            if (helpUri != null)
            {
                toolTip.HelpSource = helpUri;
                toolTip.IsHelpEnabled = true;
            }

            splitButton.ToolTip = toolTip;

            return splitButton;
        }

        /// <summary>
        /// Looks for the help file in a Resources folder beside the assembly's parent folder: for
        /// an assembly in X\bin it checks X\Resources. It returns null when the location is empty
        /// or the file is missing, and any exception is logged and also gives null.
        /// </summary>
        private static Uri? ResolveHelpUri(string? anchor)
        {
            try
            {
                // Assembly.Location is empty for an assembly that was not loaded from a file, and
                // this check turns that case into no help link.
                string? assemblyDir = Path.GetDirectoryName(typeof(AcadRibbonBuilder).Assembly.Location);
                if (string.IsNullOrEmpty(assemblyDir))
                {
                    return null;
                }

                string helpPath = Path.GetFullPath(Path.Combine(assemblyDir, "..", "Resources", HelpFileName));
                if (!File.Exists(helpPath))
                {
                    return null;
                }

                // AbsoluteUri gives the escaped file URI, so the anchor is appended after escaping
                // and stays a fragment.
                string uriString = new Uri(helpPath).AbsoluteUri;
                if (!string.IsNullOrEmpty(anchor))
                {
                    uriString = uriString + "#" + anchor;
                }

                return new Uri(uriString);
            }
            catch (System.Exception ex)
            {
                Log($"ResolveHelpUri failed for anchor '{anchor}': {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The System.Text.Json line and the tab inventory are written only when VerboseLogging is
        /// on, because both go through the gated logging path.
        /// </summary>
        public void DumpDiagnostics()
        {
            try
            {
                Log("=== GR_RibbonDiag snapshot requested ===");
                LogSystemTextJsonIdentity();
                LogTabInventory("diag-command");
            }
            catch (System.Exception ex)
            {
                LogException(nameof(DumpDiagnostics), ex);
            }
        }

        /// <summary>
        /// Gate for routine messages; exception records bypass it by calling WriteLogLine directly.
        /// </summary>
        private static void Log(string message)
        {
            if (!VerboseLogging)
            {
                return;
            }

            WriteLogLine(message);
        }

        private static void WriteLogLine(string message)
        {
            try
            {
                // Each call opens the file, appends one line with a local millisecond timestamp,
                // and closes it. Any IO failure, such as another process holding the file, is
                // swallowed below and the line is lost.
                File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [PID {_pid}] {message}{Environment.NewLine}");
            }
            catch
            {
                // Logging must never take down the caller.
            }
        }

        // Logs the version and location of the loaded System.Text.Json assembly so a stale copy is visible.
        private static void LogSystemTextJsonIdentity()
        {
            try
            {
                Assembly asm = typeof(System.Text.Json.JsonSerializer).Assembly;
                string location;
                try
                {
                    // An assembly not loaded from a file has an empty Location, so a placeholder
                    // is logged instead.
                    location = string.IsNullOrEmpty(asm.Location) ? "<bundled/runtime>" : asm.Location;
                }
                catch (System.Exception)
                {
                    location = "<unavailable>";
                }

                Log($"System.Text.Json loaded: Version={asm.GetName().Version}, Location={location}");
            }
            catch (System.Exception ex)
            {
                // Never let diagnostics throw; record the load failure itself.
                WriteLogLine("[EXCEPTION] System.Text.Json failed to load: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns before building the string when logging is off, rather than assembling text that
        /// Log would discard.
        /// </summary>
        private void LogTabInventory(string context)
        {
            if (!VerboseLogging)
            {
                return;
            }

            try
            {
                RibbonControl? ribbon = Autodesk.Windows.ComponentManager.Ribbon;
                if (ribbon == null)
                {
                    Log($"[inventory:{context}] ComponentManager.Ribbon is null");
                    return;
                }

                StringBuilder sb = new StringBuilder();
                // RuntimeHelpers.GetHashCode gives the object's identity hash, so differing values
                // across snapshots show that the ribbon control instance was replaced.
                sb.AppendLine($"[inventory:{context}] ribbon instance hash={RuntimeHelpers.GetHashCode(ribbon)}, Tabs.Count={ribbon.Tabs.Count}");
                foreach (RibbonTab tab in ribbon.Tabs)
                {
                    sb.AppendLine($"    tab Id='{tab.Id}' Title='{tab.Title}' IsVisible={tab.IsVisible} Panels={tab.Panels.Count}");
                }

                RibbonTab ourTab = _definition != null ? ribbon.FindTab(_definition.Id) : null;
                if (ourTab == null)
                {
                    sb.Append("    OUR TAB: absent from ribbon.Tabs");
                }
                else
                {
                    sb.AppendLine($"    OUR TAB: IsVisible={ourTab.IsVisible} Panels={ourTab.Panels.Count}");
                    foreach (RibbonPanel panel in ourTab.Panels)
                    {
                        // The item count is reported as -1 when a panel has no Source.
                        sb.AppendLine($"        panel Title='{panel.Source?.Title}' IsVisible={panel.IsVisible} Source.Items.Count={(panel.Source?.Items.Count ?? -1)}");
                    }
                }

                Log(sb.ToString().TrimEnd());
            }
            catch (System.Exception ex)
            {
                LogException(nameof(LogTabInventory), ex);
            }
        }

        // Writes an initialisation failure to the log regardless of VerboseLogging and reports it on the command line.
        public static void LogInitFailure(string stage, System.Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[EXCEPTION] plugin INITIALISATION failed during '").Append(stage).Append("':");
            System.Exception cur = ex;
            // Walks the InnerException chain for at most ten levels, indenting two spaces per
            // level, and adds fusion logs and ReflectionTypeLoadException loader messages where
            // present.
            for (int depth = 0; cur != null && depth < 10; cur = cur.InnerException, depth++)
            {
                // Level 0 prints the type and message directly; level 1 prints two spaces and
                // "caused by " before the inner exception's full type name and message.
                sb.Append(Environment.NewLine).Append(new string(' ', depth * 2)).Append(depth == 0 ? "" : "caused by ")
                    .Append(cur.GetType().FullName).Append(": ").Append(cur.Message);
                if (cur is System.IO.FileNotFoundException fnf && !string.IsNullOrEmpty(fnf.FusionLog))
                {
                    sb.Append(Environment.NewLine).Append(new string(' ', depth * 2 + 2)).Append("FusionLog: ").Append(fnf.FusionLog);
                }
                if (cur is System.IO.FileLoadException fle && !string.IsNullOrEmpty(fle.FusionLog))
                {
                    sb.Append(Environment.NewLine).Append(new string(' ', depth * 2 + 2)).Append("FusionLog: ").Append(fle.FusionLog);
                }
                if (cur is ReflectionTypeLoadException rtle)
                {
                    foreach (Exception loaderEx in rtle.LoaderExceptions)
                    {
                        if (loaderEx != null)
                        {
                            sb.Append(Environment.NewLine).Append(new string(' ', depth * 2 + 2)).Append("loader: ").Append(loaderEx.Message);
                        }
                    }
                }
                sb.Append(Environment.NewLine).Append(cur.StackTrace);
            }
            WriteLogLine(sb.ToString());

            try
            {
                // Only the outer message reaches the command line, and the full chain stays in the
                // log; with no active document nothing is shown, and any failure here is
                // swallowed.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
                    .Editor.WriteMessage($"\n[GR] Batch Layout Generator Pro failed to initialise during '{stage}': {ex.Message} (full details: {LogFilePath})");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unlike Log, this always writes to the file, then echoes a short message to the active
        /// document's command line if there is one.
        /// </summary>
        private static void LogException(string method, System.Exception ex)
        {
            WriteLogLine($"[EXCEPTION] in {method}: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");

            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
                    .Editor.WriteMessage($"\n[GR] Ribbon builder error in {method}: {ex.Message} (details: {LogFilePath})");
            }
            catch
            {
                // Last-resort logging must never itself bring down the host.
            }
        }

        /// <summary>
        /// One stateless ICommand shared by every button. CanExecute always returns true and
        /// CanExecuteChanged never fires, so the command never disables a button.
        /// </summary>
        private sealed class RibbonCommandDispatcher : ICommand
        {
            public static readonly RibbonCommandDispatcher Instance = new RibbonCommandDispatcher();

            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                // The parameter is either the RibbonButtonDefinition itself or the ribbon item whose
                // CommandParameter holds it.
                RibbonButtonDefinition def = parameter as RibbonButtonDefinition
                                             ?? (parameter as Autodesk.Windows.RibbonCommandItem)?.CommandParameter as RibbonButtonDefinition;
                // Parameters that yield no definition are ignored.
                if (def == null)
                {
                    return;
                }

                // When both a URL and a command token are set, the URL takes priority.
                if (!string.IsNullOrEmpty(def.Url))
                {
                    try
                    {
                        // UseShellExecute passes the URL to the system's default handler for it.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(def.Url) { UseShellExecute = true });
                    }
                    catch (System.Exception ex)
                    {
                        // No handler for the URL; nothing to recover to from an ICommand here, so
                        // the failure is logged and shown on the command line.
                        LogException(nameof(Execute), ex);
                    }
                }
                else
                {
                    // Each trailing space ends an input on the command line; for token "X" and
                    // argument "A", the string sent is "X A ".
                    string command = def.CommandToken + " ";
                    if (!string.IsNullOrEmpty(def.CommandArgument))
                    {
                        command += def.CommandArgument + " ";
                    }

                    // The arguments activate the document, do not wrap up an inactive one, and
                    // echo the command; nothing is sent when no document is active.
                    Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(command, true, false, true);
                }
            }
        }
    }
}
