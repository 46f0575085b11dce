/*
 * Tests check the "Layout Pro" tab, press its buttons and read the queued commands, and run the
 * steps GR_RibbonStyle and GR_RibbonDiag take after the gate by calling the settings store and
 * HostServices.Ribbon directly. Tab and Button look controls up afresh on each call, so they see a
 * rebuilt tab. A test that changes the saved theme restores it in finally.
 */
using System;
using System.IO;
using System.Linq;
using App.Licensing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using BatchLayoutGeneratorPro.Abstractions;
using BatchLayoutGeneratorPro.Core.UI.Ribbon;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BatchLayoutGeneratorPro.Tests
{
    /// <summary>The "Layout Pro" tab, GR_RibbonStyle and GR_RibbonDiag (the commands run behind the licence gate).</summary>
    public class RibbonTests
    {
        /// <summary>
        /// Looked up on every call, so after a rebuild it returns the new tab.
        /// </summary>
        private static RibbonTab Tab() => ComponentManager.Ribbon.FindTab(RibbonLayout.TabId);

        /// <summary>
        /// A split button yields itself followed by its menu items, so both can be found by Id;
        /// Single fails if an Id is missing or appears twice.
        /// </summary>
        private static RibbonButton Button(string id) => Tab().Panels.SelectMany(p => p.Source.Items)
            .SelectMany(i => i is RibbonSplitButton s ? s.Items.Prepend(s) : new[] { i })
            .OfType<RibbonButton>().Single(b => b.Id == id);

        [Fact]
        public void LoadPutsTheTabOnTheRibbonAndAButtonSendsItsCommand()
        {
            PluginHost.Open();
            // Cleared so that only commands sent by presses in this test are seen.
            Document.CommandQueue.Clear();

            Assert.Equal("Layout Pro", Tab().Title);
            Assert.Equal(new[] { "Smart Blocks", "Generation", "Management", "About & Contact" }, Tab().Panels.Select(p => p.Source.Title));
            Assert.Equal(5, ((RibbonSplitButton)Button("GRLAYOUTPRO_BTN_RIBBONSTYLE")).Items.Count);
            RibbonButton generate = Button("GRLAYOUTPRO_BTN_GENERATE");
            Assert.NotNull(generate.LargeImage);

            generate.Press();
            Button("GRLAYOUTPRO_BTN_RIBBONSTYLE_DUOTONE").Press();

            // Each press queues its command text ending in a space, in the order pressed.
            Assert.Equal(new[] { "GR_GenerateLayouts ", "GR_RibbonStyle Duotone " }, Document.CommandQueue.ToArray());
            Document.CommandQueue.Clear();
        }

        [Fact]
        public void RibbonStyleSavesTheThemeAndRebuildsTheTab()
        {
            PluginHost.Open();
            var store = GlobalSettingsStore.Instance;
            IconTheme original = store.Settings.IconTheme;
            RibbonTab before = Tab();
            try
            {
                // GR_RibbonStyle after the gate, answered "Blueprint".
                Assert.True(IconThemeCatalog.TryParseTheme("Blueprint", out IconTheme next));
                // The parsed theme is saved to disk before the rebuild reads the settings.
                store.Settings.IconTheme = next;
                store.SaveSettings();
                HostServices.Ribbon.Rebuild();

                // The rebuild adds a new tab object and leaves only one tab with this Id.
                Assert.NotSame(before, Tab());
                Assert.Single(ComponentManager.Ribbon.Tabs, t => t.Id == RibbonLayout.TabId);
                // The Blueprint menu item draws its icon in its own theme: the rebuilt tab now matches it.
                Assert.Same(Button("GRLAYOUTPRO_BTN_RIBBONSTYLE_BLUEPRINT").Image, Button("GRLAYOUTPRO_BTN_GENERATE").Image);
                // Loading from disk returns the saved theme, so the save reached the file.
                Assert.True(store.LoadSettings());
                Assert.Equal(IconTheme.Blueprint, store.Settings.IconTheme);
            }
            finally
            {
                // Restores the previous theme and rebuilds, so other tests see the usual tab.
                store.Settings.IconTheme = original;
                store.SaveSettings();
                HostServices.Ribbon.Rebuild();
            }
        }

        [Fact]
        public void RibbonDiagWritesASnapshotOfTheLiveRibbon()
        {
            PluginHost.Open();
            string log = HostServices.Ribbon.DiagnosticsLogPath;
            // Records the log's current end, so only text written by this dump is read.
            long start = File.Exists(log) ? new FileInfo(log).Length : 0;
            try
            {
                // Verbose logging is on only for the dump and is switched off in finally.
                HostServices.Ribbon.VerboseLogging = true;
                HostServices.Ribbon.DumpDiagnostics();
            }
            finally
            {
                HostServices.Ribbon.VerboseLogging = false;
            }

            // FileShare.ReadWrite lets the test read the file while the logger may still hold it
            // open.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Seek(start, SeekOrigin.Begin);
                string written = reader.ReadToEnd();
                Assert.Contains("GR_RibbonDiag snapshot requested", written);
                Assert.Contains("tab Id='GRLAYOUTPRO_TAB' Title='Layout Pro'", written);
                Assert.Contains("panel Title='About & Contact'", written);
            }
        }

        [Theory]
        [InlineData(" duotone ", true, IconTheme.Duotone)]
        [InlineData(null, false, IconTheme.TwoTone)]
        public void TypedThemeNamesParse(string text, bool parsed, IconTheme expected)
        {
            // " duotone " parses despite the spaces and lower case; null fails, and the out value
            // is still set, to TwoTone.
            Assert.Equal(parsed, IconThemeCatalog.TryParseTheme(text, out IconTheme theme));
            Assert.Equal(expected, theme);
        }

        [Fact]
        public void EachSavedThemeNameReadsBackAndCycleVisitsEveryThemeOnce()
        {
            var themes = (IconTheme[])Enum.GetValues(typeof(IconTheme));
            // Begins at FlatLine and compares each step with the themes in the order
            // Enum.GetValues returns them, then expects the cycle to return to FlatLine.
            IconTheme current = IconTheme.FlatLine;
            foreach (IconTheme expected in themes)
            {
                Assert.Equal(expected, current);
                Assert.True(IconThemeCatalog.TryParseTheme(IconThemeCatalog.GetThemeName(current), out IconTheme read));
                Assert.Equal(current, read);
                current = IconThemeCatalog.NextTheme(current);
            }
            Assert.Equal(IconTheme.FlatLine, current);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WorkspaceChangeLeavesExactlyOneTab(bool ribbonRecreated)
        {
            PluginHost.Open();
            object workspace = AcApp.GetSystemVariable("WSCURRENT");
            // In the second case the ribbon object itself is replaced before the workspace switch.
            if (ribbonRecreated) ComponentManager.CreateRibbon();

            // Switches away and back again, so the tab must be put back exactly once.
            AcApp.SetSystemVariable("WSCURRENT", "3D Modeling");
            AcApp.SetSystemVariable("WSCURRENT", workspace);

            Assert.Single(ComponentManager.Ribbon.Tabs, t => t.Id == RibbonLayout.TabId);
        }
    }
}
