using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using BatchLayoutGeneratorPro.Abstractions;
using BatchLayoutGeneratorPro.Commands;
using ZwSoft.Windows;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.ApplicationServices.Core;
using Application = ZwSoft.ZwCAD.ApplicationServices.Core.Application;

namespace BatchLayoutGeneratorPro.UI.Ribbon
{
    /// <summary>
    /// Process-wide singleton that builds one ribbon tab from a DefinitionRibbonTab and keeps it
    /// present through late ribbon creation and workspace swaps. Every handler subscription is
    /// paired with a bool flag so Attach and Detach can be called repeatedly without
    /// double-subscribing or unsubscribing twice.
    /// </summary>
    public sealed class ZwCadRibbonBuilder : IRibbonHost
    {
        public static ZwCadRibbonBuilder Instance { get; } = new ZwCadRibbonBuilder();

        // ---- diagnostics -------------------------------------------------

        // Temp folder gives a stable, findable path. The PID stamp keeps concurrent
        // sessions' lines identifiable in the shared log.
        public static readonly string LogFilePath = Path.Combine(
            Path.GetTempPath(), "GR_RibbonBuilder_ZwCad.log");

        /// <summary>
        /// Read once at type load so each log line does not have to query the process again.
        /// </summary>
        private static readonly int _pid = Process.GetCurrentProcess().Id;

        // Opt-in: routine successful builds would otherwise grow the log without bound
        // in a normally-used install.
        public static bool VerboseLogging { get; set; } =
            string.Equals(Environment.GetEnvironmentVariable("GR_RIBBON_VERBOSE"), "1",
                          StringComparison.Ordinal);

        // ---- lifecycle state ---------------------------------------------

        private DefinitionRibbonTab _definition;
        private Func<IRibbonIconFactory> _resolveIconFactory;
        private bool _waitingForRibbon;
        private bool _idleBackstopArmed;
        /// <summary>
        /// Reset only by field initialization, so after the first arm the "still null" line is
        /// written at most once per instance lifetime.
        /// </summary>
        private bool _idleNullRibbonLogged;   // log "idle fired, ribbon null" once per arm, not per tick
        private bool _docActivatedArmed;      // arm-until-built gate for the first-doc backstop
        private bool _watchingWorkspace;
        private const string HelpFileName = "Batch_Layout_Generator_Help.html";

        private ZwCadRibbonBuilder() { }


        /// <summary>
        /// Both halves are needed: a definition alone says nothing about whether a workspace swap
        /// has since dropped the tab from the live ribbon.
        /// </summary>
        public bool IsBuilt => _definition != null
                               && ComponentManager.Ribbon?.FindTab(_definition.TabId) != null;

        // Explicit-interface forwarding to the static members satisfies the IRibbonHost
        // contract without a second copy of the state.
        bool IRibbonHost.VerboseLogging
        {
            get => VerboseLogging;
            set => VerboseLogging = value;
        }

        string IRibbonHost.DiagnosticsLogPath => LogFilePath;

        // ---- entry point ---------------------------------------------------

        public void Attach(DefinitionRibbonTab definition, Func<IRibbonIconFactory> iconFactoryResolver)
        {
            try
            {
                // Stored before any logging or subscription, because every later handler reads
                // these fields and aborts BuildTab when either is null.
                _definition = definition ?? throw new ArgumentNullException(nameof(definition));
                _resolveIconFactory = iconFactoryResolver ?? throw new ArgumentNullException(nameof(iconFactoryResolver));

                // Environment attribution has to be on record before anything else, because
                // a user report routinely says "nothing worked" without mentioning the
                // runtime mix.
                Log($"Attach called (CLR {Environment.Version}, ribbon present={ComponentManager.Ribbon != null})");
                // Runs on every Attach, so repeated attaches each record the JSON binding again.
                LogSystemTextJsonIdentity();

                if (ComponentManager.Ribbon == null)
                {
                    Log("Ribbon==null -> waiting on ItemInitialized");
                    // The flag keeps a second Attach from adding a second ItemInitialized
                    // subscription while the first is still pending.
                    if (!_waitingForRibbon)
                    {
                        ComponentManager.ItemInitialized += OnRibbonItemInitialized;
                        _waitingForRibbon = true;
                    }
                }
                else
                {
                    // Any failure inside BuildTab is caught and logged there, so Attach always
                    // goes on to arm the backstops.
                    BuildTab();
                }

                // Backstop against ItemInitialized not being delivered: Idle keeps checking
                // until the ribbon control exists.
                if (!_idleBackstopArmed)
                {
                    // Armed even when the tab was just built; the first idle tick with a ribbon
                    // present disarms it after a no-op BuildTab.
                    Application.Idle += OnApplicationIdle;
                    _idleBackstopArmed = true;
                }

                // DocumentActivated is a user-driven backstop (opening any drawing builds the
                // tab). Arm it until a build succeeds, then stop listening.
                if (!_docActivatedArmed)
                {
                    Application.DocumentManager.DocumentActivated += OnDocumentActivated;
                    _docActivatedArmed = true;
                }

                // Workspace swaps change WSCURRENT and can rebuild the ribbon without our tab,
                // so always watch.
                if (!_watchingWorkspace)
                {
                    Application.SystemVariableChanged += OnSystemVariableChanged;
                    _watchingWorkspace = true;
                }
            }
            catch (Exception ex)
            {
                LogException(nameof(Attach), ex);
            }
        }

        // Force a rebuild even when the tab is nominally still present.
        public void Rebuild()
        {
            try
            {
                Log("Rebuild requested (remove + build)");
                // Removal must come first; BuildTab returns early whenever FindTab still sees the
                // tab Id.
                RemoveTab();
                BuildTab();
            }
            catch (Exception ex)
            {
                LogException(nameof(Rebuild), ex);
            }
        }

        // ---- lifecycle handlers ------------------------------------------

        public void Detach()
        {
            try
            {
                Log("Detach called");
                // Each flag is cleared with its unsubscription so a later Attach re-arms cleanly.
                if (_waitingForRibbon)
                {
                    ComponentManager.ItemInitialized -= OnRibbonItemInitialized;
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

                // Must run before the definition is cleared, since RemoveTab needs its TabId to
                // find the tab.
                RemoveTab();
                _definition = null;
                _resolveIconFactory = null;
            }
            catch (Exception ex)
            {
                LogException(nameof(Detach), ex);
            }
        }

        private void OnRibbonItemInitialized(object sender, RibbonItemEventArgs e)
        {
            try
            {
                // Ribbon control is loaded now; FindTab inside BuildTab doubles as an
                // idempotency guard against the Idle backstop below racing us.
                if (ComponentManager.Ribbon == null)
                {
                    // Stays subscribed so a later ItemInitialized can still trigger the build once
                    // the ribbon exists.
                    return;
                }

                ComponentManager.ItemInitialized -= OnRibbonItemInitialized;
                _waitingForRibbon = false;
                Log("ItemInitialized fired, ribbon now present");
                BuildTab();
            }
            catch (Exception ex)
            {
                LogException(nameof(OnRibbonItemInitialized), ex);
            }
        }

        // Safety net for cases where ItemInitialized never fires for a plugin that attaches
        // late. Idle fires at least once per user interaction; the handler stays armed until
        // the ribbon control exists.
        private void OnApplicationIdle(object sender, EventArgs e)
        {
            try
            {
                if (ComponentManager.Ribbon == null)
                {
                    // Expected to stay null for the whole deferral window, so one line per
                    // arm is enough - otherwise this floods the log at human idle rates.
                    if (!_idleNullRibbonLogged)
                    {
                        Log("Idle backstop fired -> ribbon control still null, staying armed");
                        _idleNullRibbonLogged = true;
                    }
                    return;
                }

                // Disarmed as soon as the ribbon exists, whether or not the build succeeds; later
                // losses are left to the workspace and document handlers.
                Application.Idle -= OnApplicationIdle;
                _idleBackstopArmed = false;
                Log(IsBuilt ? "Idle backstop fired -> tab already present, nothing to do"
                            : "Idle backstop fired -> tab missing, building");
                BuildTab();

                LogTabInventory("idle-backstop");
            }
            catch (Exception ex)
            {
                LogException(nameof(OnApplicationIdle), ex);
            }
        }

        // Third backstop. Building from here is safe because BuildTab returns early when
        // the tab is already present.
        private void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                Log(IsBuilt ? "DocumentActivated fired -> tab already present"
                            : "DocumentActivated fired -> tab missing, building");
                BuildTab();

                // One successful build is all this backstop is for. Opening further
                // drawings would otherwise re-enter here forever.
                if (IsBuilt && _docActivatedArmed)
                {
                    Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
                    _docActivatedArmed = false;
                    Log("DocumentActivated backstop disarmed (tab present)");
                }
            }
            catch (Exception ex)
            {
                LogException(nameof(OnDocumentActivated), ex);
            }
        }

        private void OnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            try
            {
                // Only a workspace change matters; all other variable changes return immediately.
                // OrdinalIgnoreCase accepts the name in any case.
                if (!string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // A workspace switch can recreate the ribbon without our tab.
                Log("WSCURRENT changed -> rebuild");
                // BuildTab, not Rebuild: if the tab survived the swap it is left untouched.
                BuildTab();
            }
            catch (Exception ex)
            {
                LogException(nameof(OnSystemVariableChanged), ex);
            }
        }

        // ---- tab construction ----------------------------------------------

        private void BuildTab()
        {
            try
            {
                Log("BuildTab start");

                RibbonControl ribbon = ComponentManager.Ribbon;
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

                bool alreadyThere = ribbon.FindTab(_definition.TabId) != null;
                Log($"FindTab existing? {alreadyThere}");

                // Idempotent: several backstops can land here for the same ribbon. Bail early
                // rather than stacking duplicate tabs.
                if (alreadyThere)
                {
                    return;
                }

                // Resolved on each build rather than at Attach, so the factory is only created
                // once a ribbon actually exists.
                IRibbonIconFactory icons = _resolveIconFactory();

                RibbonTab tab = new RibbonTab
                {
                    Title = _definition.TabTitle,
                    Id = _definition.TabId,
                    Name = _definition.TabTitle,
                    IsVisible = true
                };

                foreach (DefinitionPanel panelDef in _definition.Panels)
                {
                    // Panels need a stable Id; fall back to one derived from the tab Id and
                    // the panel title.
                    string panelId = string.IsNullOrEmpty(panelDef.PanelId) 
                        ? _definition.TabId + "_PANEL_" + panelDef.Title.Replace(" ", string.Empty).ToUpperInvariant() 
                        : panelDef.PanelId;

                    RibbonPanelSource source = new RibbonPanelSource
                    {
                        Title = panelDef.Title,
                        Name = panelDef.Title,
                        Id = panelId
                    };

                    RibbonRowPanel currentRow = null;

                    foreach (DefinitionItem itemDef in panelDef.Items)
                    {
                        // Any non-null Children list, even an empty one, produces a split button.
                        RibbonItem item = itemDef.Children != null
                            ? CreateSplitButton(itemDef, icons)
                            : CreateButton(itemDef, icons);

                        // Large items sit directly in the panel and end the current row, so small
                        // items after a large one start a new row and the defined order is kept.
                        if (itemDef.Size == DefinitionItemSize.Large)
                        {
                            source.Items.Add(item);
                            currentRow = null;
                            continue;
                        }

                        // Smaller items are stacked in one row panel, separated by row breaks
                        if (currentRow == null)
                        {
                            currentRow = new RibbonRowPanel();
                            source.Items.Add(currentRow);
                        }
                        else
                        {
                            // A break before every item except the first, so each small item ends
                            // up on its own line in the row panel.
                            currentRow.Items.Add(new RibbonRowBreak());
                        }
                        currentRow.Items.Add(item);
                    }

                    tab.Panels.Add(new RibbonPanel
                    {
                        Source = source,
                        IsVisible = true
                    });
                }

                Log($"adding tab, panels={_definition.Panels.Count}");
                // The tab is only added once it is fully assembled with panels and items.
                ribbon.Tabs.Add(tab);

                // A layout failure is logged but not rethrown, so the FindTab check below still
                // runs.
                try { ribbon.UpdateLayout(); Log("ribbon.UpdateLayout() called"); }
                catch (Exception uex) { Log("ribbon.UpdateLayout() failed: " + uex.GetType().Name + ": " + uex.Message); }

                if (ribbon.FindTab(_definition.TabId) != null)
                {
                    Log("tab added OK");
                }
                else
                {
                    Log("tab did not stick (FindTab returned null immediately after Tabs.Add)");
                }

                LogTabInventory("post-add");
            }
            catch (Exception ex)
            {
                LogException(nameof(BuildTab), ex);
            }
        }

        private void RemoveTab()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon == null || _definition == null)
            {
                return;
            }

            RibbonTab existing = ribbon.FindTab(_definition.TabId);
            if (existing != null)
            {
                ribbon.Tabs.Remove(existing);
                Log("RemoveTab: existing tab removed");
            }
        }

        private static RibbonButton CreateButton(DefinitionItem def, IRibbonIconFactory icons)
        {
            bool isLarge = def.Size == DefinitionItemSize.Large;
            // An explicit GlyphSize replaces the supplied icon factory for this button only; split
            // buttons always use the supplied factory.
            IRibbonIconFactory glyph = def.GlyphSize.HasValue
                ? RibbonGlyph.From(def.GlyphSize.Value)
                : icons;

            RibbonButton button = new RibbonButton
            {
                Id = def.ItemId,
                Name = def.DisplayName,
                Text = def.Label,
                ShowText = true,
                ShowImage = true,
                Image = glyph.ToBitmap(def.IconKey, 16),
                LargeImage = glyph.ToBitmap(def.IconKey, 32),
                Size = isLarge ? RibbonItemSize.Large : RibbonItemSize.Standard,
                Orientation = isLarge ? Orientation.Vertical : Orientation.Horizontal,
                CommandHandler = RibbonCommandDispatcher.Instance,
                CommandParameter = def
            };

            // LONGHELP and Description both must be present - empty Description means
            // a blank hover tooltip, empty LONGHELP means the extended panel shows nothing.
            RibbonToolTip toolTip = new RibbonToolTip
            {
                Title = def.DisplayName,
                Content = def.Description,
                Command = def.CommandString ?? def.CommandUrl,
                IsHelpEnabled = false
            };

            // Help stays disabled when no help file is found, so the tooltip never links to a
            // missing page.
            Uri helpUri = ResolveHelpUri(def.LongHelpAnchor);
            if (helpUri != null)
            {
                toolTip.HelpSource = helpUri;
                toolTip.IsHelpEnabled = true;
            }

            button.ToolTip = toolTip;
            return button;
        }

        private static RibbonSplitButton CreateSplitButton(DefinitionItem def, IRibbonIconFactory icons)
        {
            bool isLarge = def.Size == DefinitionItemSize.Large;
            
            RibbonSplitButton splitBtn = new RibbonSplitButton
            {
                Id = def.ItemId,
                Name = def.DisplayName,
                Text = def.Label,
                ShowText = true,
                ShowImage = true,
                Image = icons.ToBitmap(def.IconKey, 16),
                LargeImage = icons.ToBitmap(def.IconKey, 32),
                Size = isLarge ? RibbonItemSize.Large : RibbonItemSize.Standard,
                Orientation = isLarge ? Orientation.Vertical : Orientation.Horizontal,
                IsSplit = false,
                IsSynchronizedWithCurrentItem = false,
                ListStyle = RibbonSplitButtonListStyle.List
            };

            // Add children to the dropdown
            foreach (var child in def.Children)
            {
                splitBtn.Items.Add(CreateButton(child, icons));
            }

            RibbonToolTip toolTip = new RibbonToolTip
            {
                Title = def.DisplayName,
                Content = def.Description,
                Command = def.CommandString ?? def.CommandUrl,
                IsHelpEnabled = false
            };

            Uri helpUri = ResolveHelpUri(def.LongHelpAnchor);
            if (helpUri != null)
            {
                toolTip.HelpSource = helpUri;
                toolTip.IsHelpEnabled = true;
            }

            splitBtn.ToolTip = toolTip;
            return splitBtn;
        }

        // ---- LONGHELP extended help anchors --------------------------------

        private static Uri ResolveHelpUri(string anchor)
        {
            try
            {
                string assemblyDir = Path.GetDirectoryName(typeof(ZwCadRibbonBuilder).Assembly.Location);
                if (string.IsNullOrEmpty(assemblyDir))
                {
                    return null;
                }

                // Checked in order and the first existing file wins: Resources beside the
                // assembly, then a sibling Resources folder, then the assembly folder itself.
                string[] searchPaths =
                {
                    Path.GetFullPath(Path.Combine(assemblyDir, "Resources", HelpFileName)),
                    Path.GetFullPath(Path.Combine(assemblyDir, "..", "Resources", HelpFileName)),
                    Path.GetFullPath(Path.Combine(assemblyDir, HelpFileName))
                };

                string helpPath = null;
                foreach (string candidate in searchPaths)
                {
                    if (File.Exists(candidate))
                    {
                        helpPath = candidate;
                        break;
                    }
                }

                if (helpPath == null)
                {
                    return null;
                }

                // AbsoluteUri gives an escaped file: URI, so the anchor is appended after escaping
                // and is not escaped itself.
                string uriString = new Uri(helpPath).AbsoluteUri;
                if (!string.IsNullOrEmpty(anchor))
                {
                    uriString += "#" + anchor;
                }

                return new Uri(uriString);
            }
            catch (Exception ex)
            {
                Log("ResolveHelpUri failed for anchor '" + anchor + "': " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }



        public void DumpDiagnostics()
        {
            try
            {
                Log("=== GR_RibbonDiag snapshot requested ===");
                LogSystemTextJsonIdentity();
                LogTabInventory("diag-command");
            }
            catch (Exception ex)
            {
                LogException(nameof(DumpDiagnostics), ex);
            }
        }

        // ---- diagnostics helpers ---------------------------------------------

        private static void Log(string message)
        {
            // Every routine line is gated; exceptions go through WriteLogLine and are written even
            // when verbose logging is off.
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
                // Opens, appends and closes on every call, so concurrent processes can interleave
                // lines but each line carries its PID.
                File.AppendAllText(LogFilePath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [PID {_pid}] {message}{Environment.NewLine}");
            }
            catch
            {
                // Logging must never break ribbon attachment - silently drop on I/O failure.
            }
        }

        // Two versions of System.Text.Json loaded into one process can leave the ribbon
        // missing without a visible error. Logging the bound identity on every (re)attach
        // makes such a report diagnosable from one line.
        private static void LogSystemTextJsonIdentity()
        {
            try
            {
                System.Reflection.Assembly asm = typeof(System.Text.Json.JsonSerializer).Assembly;
                string where;
                try
                {
                    // Location can throw or be empty for assemblies not loaded from a file.
                    where = string.IsNullOrEmpty(asm.Location) ? "<bundled/runtime>" : asm.Location;
                }
                catch (Exception)
                {
                    where = "<unavailable>";
                }

                Log($"System.Text.Json loaded: Version={asm.GetName().Version}, Location={where}");
            }
            catch (Exception ex)
            {
                // Only reached if System.Text.Json itself failed to load at this point -
                // that would immediately explain any downstream JsonSerializer failure.
                WriteLogLine("[EXCEPTION] System.Text.Json failed to load: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // Enumerates every tab the RibbonControl currently knows about, not just ours - the
        // most useful snapshot for "tab exists in code but is invisible" bugs.
        // Gated on VerboseLogging; called after a build, from the idle backstop and from
        // the diagnostics command.
        private void LogTabInventory(string context)
        {
            if (!VerboseLogging)
            {
                return;
            }

            try
            {
                RibbonControl ribbon = ComponentManager.Ribbon;
                if (ribbon == null)
                {
                    Log($"[inventory:{context}] ComponentManager.Ribbon is null");
                    return;
                }

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine($"[inventory:{context}] ribbon instance hash={System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(ribbon)}, Tabs.Count={ribbon.Tabs.Count}");
                foreach (RibbonTab tab in ribbon.Tabs)
                {
                    sb.AppendLine($"    tab Id='{tab.Id}' Title='{tab.Title}' IsVisible={tab.IsVisible} Panels={tab.Panels.Count}");
                }

                RibbonTab ours = _definition != null ? ribbon.FindTab(_definition.TabId) : null;
                if (ours == null)
                {
                    // Append instead of AppendLine, because this is the last line and the text is
                    // trimmed anyway.
                    sb.Append("    OUR TAB: absent from ribbon.Tabs");
                }
                else
                {
                    sb.AppendLine($"    OUR TAB: IsVisible={ours.IsVisible} Panels={ours.Panels.Count}");
                    foreach (RibbonPanel panel in ours.Panels)
                    {
                        // -1 marks a panel with no Source, distinct from a Source with zero items.
                        sb.AppendLine($"        panel Title='{panel.Source?.Title}' IsVisible={panel.IsVisible} Source.Items.Count={panel.Source?.Items.Count ?? -1}");
                    }
                }
                Log(sb.ToString().TrimEnd());
            }
            catch (Exception ex)
            {
                LogException(nameof(LogTabInventory), ex);
            }
        }

        // Also surfaces to the command line, because "the ribbon didn't show up" is typically
        // reported without anyone opening a log file.
        private static void LogException(string method, Exception ex)
        {
            WriteLogLine("[EXCEPTION] in " + method + ": " + ex.GetType().Name + ": " + ex.Message + Environment.NewLine + ex.StackTrace);
            try
            {
                // Only written when a drawing is active; with no document the error is in the log
                // alone.
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    "\n[GR] Ribbon builder error in " + method + ": " + ex.Message +
                    " (details: " + LogFilePath + ")");
            }
            catch { }
        }

        // ---- ZwCAD-side RibbonCommandHandler wrapper --------------------------

        // ZwCAD's ribbon fires commands through the handler stamped on each button.
        private sealed class RibbonCommandDispatcher : ICommand
        {
            public static readonly RibbonCommandDispatcher Instance = new RibbonCommandDispatcher();

            public event EventHandler CanExecuteChanged
            {
                // CanExecute is always true, so there is never a change to raise and handlers need
                // not be stored.
                add { }
                remove { }
            }

            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter)
            {
                if (parameter is DefinitionItem directDef)
                {
                    ExecuteDefinition(directDef);
                    return;
                }
                // Covers a parameter that is the clicked item itself rather than the
                // DefinitionItem; anything else is ignored.
                DefinitionItem def = (parameter as RibbonCommandItem)?.CommandParameter as DefinitionItem
                                  ?? (parameter as RibbonButton)?.CommandParameter as DefinitionItem;
                if (def == null)
                {
                    return;
                }
                ExecuteDefinition(def);
            }

            // A URL opens in the default browser; everything else goes to the command line.
            private static void ExecuteDefinition(DefinitionItem def)
            {
                // A URL takes precedence; CommandString and CommandArgument are then ignored.
                if (!string.IsNullOrEmpty(def.CommandUrl))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(def.CommandUrl) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        // Logged and shown on the command line, so a click that opens nothing can
                        // be traced.
                        LogException(nameof(ExecuteDefinition), ex);
                    }
                    return;
                }

                // The trailing space acts as Enter on the command line, ending the command and
                // then the argument. Example: "BLGEN" with argument "A4" sends "BLGEN A4 ".
                string commandText = def.CommandString + " ";
                if (!string.IsNullOrEmpty(def.CommandArgument))
                {
                    commandText += def.CommandArgument + " ";
                }
                // With no active document the command is dropped.
                Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(
                    commandText, activate: true, wrapUpInactiveDoc: false, echoCommand: true);
            }
        }
    }
}
