/*
 * Tests that drive the plug-in's assembly manager, assembly picker, settings and palette view
 * models through their commands and properties. Each test opens a document with PluginHost.Open
 * and then reads back what LayoutStore, the settings file or the drawing's block references hold.
 * The palette tests set the editor's implied selection and close their document in a finally
 * block. The settings tests run inside KeepingSettings, which puts the shared GlobalSettingsStore
 * and its file back afterwards. The helpers at the end build Smart Block references, append
 * entities to model space, and read objects and the VPROLE label through short transactions.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using App.Licensing;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using BatchLayoutGeneratorPro.Models;
using BatchLayoutGeneratorPro.UI;
using BatchLayoutGeneratorPro.ViewModels;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BatchLayoutGeneratorPro.Tests
{
    /// <summary>
    /// GR_Assemblies, GR_InsertAssembly's picker, GR_Settings and GR_Palette behind the licence
    /// gate: their view models driven as their views' bindings would, on drawings built here.
    /// </summary>
    public class DialogsTests
    {
        // ---- GR_Assemblies ---------------------------------------------------------------

        [Fact]
        public void AssemblyManagerSavesAssembliesIntoTheDrawing()
        {
            // Sheet-B is created before Sheet-A, yet the saved pages come out as 0 Sheet-A, 1
            // Sheet-B, so page order is not creation order.
            var doc = PluginHost.Open();
            LayoutManager.Current.CreateLayout("Sheet-B");
            LayoutManager.Current.CreateLayout("Sheet-A");
            var vm = new AssemblyManagerViewModel(doc.Database);
            bool closed = false;
            vm.RequestClose += (s, e) => closed = true;

            // The second Add leaves the new row selected, and that row is the one renamed to
            // Plans. MoveUp then puts it first, giving the order Plans, New Assembly 1. The ticked
            // layouts go to Plans, which is saved[0].
            vm.AddAssemblyCommand.Execute(null);
            vm.AddAssemblyCommand.Execute(null);
            vm.SelectedAssembly.Name = "Plans";
            vm.MoveUpCommand.Execute(null);
            vm.LoadLayoutsCommand.Execute(null);
            foreach (var item in vm.AvailableLayouts.Where(l => l.LayoutName.StartsWith("Sheet")))
                item.IsSelected = true;
            vm.SaveAndCloseCommand.Execute(null);

            var saved = LayoutStore.LoadAssemblies(doc.Database);
            Assert.True(closed);
            Assert.Equal(new[] { "Plans", "New Assembly 1" }, saved.Select(a => a.Name));
            Assert.Equal(new[] { "0 Sheet-A", "1 Sheet-B" }, saved[0].PageList.Select(p => p.PageIndex + " " + p.SourceLayoutName));
        }

        [Fact]
        public void LoadingLayoutsTicksTheSavedPagesSoSavingKeepsThem()
        {
            // The assembly already holds the page Sheet-A when the view model is built. No layout
            // is ticked by hand below, so Sheet-A survives SaveAndClose only through what
            // LoadLayouts selects from the saved page list.
            var db = PluginHost.Open().Database;
            LayoutManager.Current.CreateLayout("Sheet-A");
            var assembly = new LayoutAssembly("Plans", string.Empty);
            assembly.PageList.Add(new LayoutPage("Sheet-A", 0, "Sheet-A"));
            LayoutStore.SaveAssemblies(db, new[] { assembly }.ToList());
            var vm = new AssemblyManagerViewModel(db);

            vm.SelectedAssembly = vm.Assemblies[0];
            vm.LoadLayoutsCommand.Execute(null);
            vm.SaveAndCloseCommand.Execute(null);

            Assert.Equal(new[] { "Sheet-A" }, LayoutStore.LoadAssemblies(db).Single().PageList.Select(p => p.SourceLayoutName));
        }

        [Fact]
        public void LayoutsOfAnExternalTemplateBecomeThePagesOfTheAssembly()
        {
            // A unique name under the temp folder keeps runs apart. The finally block deletes the
            // template even if an assert fails.
            string template = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dwt");
            PluginHost.Open();
            LayoutManager.Current.CreateLayout("T-Plan");
            AcApp.DocumentManager.MdiActiveDocument.Database.SaveAs(template, DwgVersion.Current);
            // A second document is opened, so the layouts are read from the saved template file
            // rather than from the open drawing. The template also holds Layout1 besides T-Plan.
            var vm = new AssemblyManagerViewModel(PluginHost.Open().Database);
            try
            {
                vm.AddAssemblyCommand.Execute(null);
                vm.IsSourceExternal = true;
                vm.ExternalSourcePath = template;
                vm.LoadLayoutsCommand.Execute(null);
                Assert.Equal(new[] { "Layout1", "T-Plan" }, vm.AvailableLayouts.Select(l => l.LayoutName));
                vm.AvailableLayouts[1].IsSelected = true;
                var row = vm.SelectedAssembly;
                // Adding another assembly moves the selection off row. The asserts that follow
                // show that row kept both the external path and the ticked T-Plan page.
                vm.AddAssemblyCommand.Execute(null);

                Assert.Equal(template, row.DWTPath);
                Assert.Equal(new[] { "T-Plan" }, row.GetModel().PageList.Select(p => p.SourceLayoutName));
            }
            finally
            {
                File.Delete(template);
            }
        }

        [Fact]
        public void SavingRenamesTheAssemblyOnPlacedSmartBlocks()
        {
            var db = PluginHost.Open().Database;
            var assembly = new LayoutAssembly("Old", string.Empty);
            LayoutStore.SaveAssemblies(db, new[] { assembly }.ToList());
            var block = SmartBlock(db);
            // The mapping stores the assembly's id as text together with the stale name Old. After
            // saving, the name on the block follows the renamed assembly that has the same id.
            LayoutStore.SaveViewportMapping(block, new ViewportData { AssemblyId = assembly.AssemblyId.ToString(), AssemblyName = "Old" });
            var vm = new AssemblyManagerViewModel(db);

            vm.Assemblies[0].Name = "New";
            vm.SaveAndCloseCommand.Execute(null);

            Assert.Equal("New", LayoutStore.LoadViewportMapping(block).AssemblyName);
        }

        [Fact]
        public void SaveKeepsAnAssemblyWhoseTemplateIsMissingAndWarns()
        {
            var db = PluginHost.Open().Database;
            LayoutStore.SaveAssemblies(db, new[] { new LayoutAssembly("Gone", "/nowhere/gone.dwt") }.ToList());
            var vm = new AssemblyManagerViewModel(db);

            // The template path points nowhere. Saving still keeps the assembly and its path, and
            // the status is a warning: neither the success flag nor the error flag is set.
            vm.SaveAndCloseCommand.Execute(null);

            Assert.Equal("/nowhere/gone.dwt", LayoutStore.LoadAssemblies(db).Single().DWTPath);
            Assert.StartsWith("Warning: 1 assembly is missing", vm.StatusMessage);
            Assert.False(vm.IsStatusSuccess || vm.IsStatusError);
        }

        [Fact]
        public void CancelWithUnsavedChangesClosesWithoutWriting()
        {
            var db = PluginHost.Open().Database;
            var vm = new AssemblyManagerViewModel(db);
            bool closed = false;
            vm.RequestClose += (s, e) => closed = true;
            vm.AddAssemblyCommand.Execute(null);

            // Cancel closes even though HasUnsavedChanges is still true, and LayoutStore holds no
            // assembly afterwards.
            vm.CancelCommand.Execute(null);

            Assert.True(closed);
            Assert.True(vm.HasUnsavedChanges);
            Assert.Empty(LayoutStore.LoadAssemblies(db));
        }

        // ---- GR_InsertAssembly's picker ---------------------------------------------------

        [Fact]
        public void PickerConfirmsTheSelectedAssemblies()
        {
            // The selection reaches InsertCommand as an IList, as a multi-select list would hand
            // over its SelectedItems. RequestClose carries true for insert and false for cancel.
            var vm = new AssemblyPickerViewModel(new[] { new LayoutAssembly("A", ""), new LayoutAssembly("B", "") });
            bool? result = null;
            vm.RequestClose += (s, ok) => result = ok;

            var selected = new System.Collections.ArrayList { vm.Assemblies[1], vm.Assemblies[0] };
            // B is listed before A, and ConfirmedAssemblies keeps that order rather than the order
            // of vm.Assemblies.
            vm.InsertCommand.Execute(selected);

            Assert.True(result);
            Assert.Equal(new[] { "B", "A" }, vm.ConfirmedAssemblies.Select(a => a.Name));
        }

        [Fact]
        public void PickerCancelsWithNothingConfirmedAndCannotInsertAnEmptySelection()
        {
            var vm = new AssemblyPickerViewModel(new[] { new LayoutAssembly("A", ""), new LayoutAssembly("B", "") });
            bool? result = null;
            vm.RequestClose += (s, ok) => result = ok;

            // An empty list cannot be inserted. Cancel leaves ConfirmedAssemblies null rather than
            // an empty list.
            Assert.False(vm.InsertCommand.CanExecute(new System.Collections.ArrayList()));
            vm.CancelCommand.Execute(null);

            Assert.False(result);
            Assert.Null(vm.ConfirmedAssemblies);
        }

        // ---- GR_Settings -------------------------------------------------------------------

        [Fact]
        public void SettingsOkSavesToTheFileAndRestylesTheDrawing()
        {
            var doc = PluginHost.Open();
            var block = SmartBlock(doc.Database);
            LayoutStore.SaveViewportMapping(block, new ViewportData { Role = ViewportRole.Plan, PageNumber = 4, AssemblyName = "Road" });
            KeepingSettings(() =>
            {
                // ShowPageNumber is off, so the label has no VP: Pg prefix and its parts are
                // joined by " - ". The bare 4 comes from the page-name part, as the theory cases
                // below show, and this view model leaves that part on. No scale is set, so the
                // label ends in Fit. The height 5 comes from TextHeight.
                var vm = new SettingsViewModel { FontName = "Consolas", TextHeight = 5, ShowPageNumber = false, ShowAssemblyName = true };
                vm.SaveAndCloseCommand.Execute(null);

                // A store built afresh rereads the file, which shows the values were written to
                // disk and not only held in memory.
                var fresh = FreshSettingsStore().Settings;
                Assert.Equal(("Consolas", 5.0, false, true), (fresh.FontName, fresh.TextHeight, fresh.ShowPageNumber, fresh.ShowAssemblyName));
                Assert.Equal(("Road - 4 - Plan View - Fit", 5.0), Label(block));
            });
        }

        [Theory]
        [InlineData("{ not json")]
        [InlineData("")]
        [InlineData("null")]
        public void BadSettingsFileLoadsTheDefaults(string content)
        {
            KeepingSettings(() =>
            {
                // This writes to the real settings file path; KeepingSettings restores the file
                // afterwards.
                File.WriteAllText(GlobalSettingsStore.Instance.SettingsFilePath, content);

                // Comparing the JSON forms checks every serialized property without relying on an
                // Equals method of GlobalSettings.
                Assert.Equal(JsonSerializer.Serialize(new GlobalSettings()), JsonSerializer.Serialize(FreshSettingsStore().Settings));
            });
        }

        /// <summary>
        /// With ShowPageNumber the label starts "VP: Pg 3" and uses " | " as separator; without it
        /// the separator is " - ". ShowPageName adds the bare 3. A scale of 0.02 shows as 1:50 (1 /
        /// 0.02 = 50) with the decimal in brackets, 0.003 shows as the decimal alone, and 0 and -1
        /// both show as Fit. The tag flags add [REPEAT] and [HATCH], because the data has
        /// RepeatOnAllPages and ShowHatching set.
        /// </summary>
        [Theory]
        [InlineData(true, false, true, false, 0.02, "VP: Pg 3 | 3 | Plan View | 1:50 (0.02)")]
        [InlineData(false, true, false, false, 0.003, "Road - Plan View - 0.003")]
        [InlineData(false, false, false, true, 0.0, "Plan View - Fit [REPEAT] [HATCH]")]
        [InlineData(true, false, false, false, -1.0, "VP: Pg 3 | Plan View | Fit")]
        public void LabelIsBuiltFromTheSettings(bool pageNumber, bool assemblyName, bool pageName, bool tags, double scale, string expected)
        {
            var db = PluginHost.Open().Database;
            var data = new ViewportData { Role = ViewportRole.Plan, PageNumber = 3, AssemblyName = "Road", CustomScale = scale, RepeatOnAllPages = true, ShowHatching = true };
            var settings = new GlobalSettings
            {
                ShowPageNumber = pageNumber, ShowAssemblyName = assemblyName, ShowPageName = pageName,
                ShowRepeatTag = tags, ShowHatchTag = tags
            };

            Assert.Equal(expected, ViewportHelpers.BuildViewportLabel(data, settings, db));
            data.ShowLabel = false;
            // With ShowLabel off, the label is empty whatever the settings are.
            Assert.Equal(string.Empty, ViewportHelpers.BuildViewportLabel(data, settings, db));
        }

        // ---- GR_Palette --------------------------------------------------------------------

        [Fact]
        public void PaletteAppliesARoleToTheSelectedSmartBlock()
        {
            var doc = PluginHost.Open();
            var block = SmartBlock(doc.Database);
            // This adds a named scale of 1 paper unit to 48 drawing units. Its ratio 1/48 =
            // 0.0208333… has no short decimal form.
            doc.Database.ObjectContextManager.GetContextCollection("ACDB_ANNOTATIONSCALES")
                .Add(new AnnotationScale { Name = "1/4\" = 1'-0\"", PaperUnits = 1, DrawingUnits = 48 });
            // The selection is made before the palette opens, so OpenPalette loads this block
            // straight away.
            doc.Editor.SetImpliedSelection(new[] { block });
            try
            {
                var vm = OpenPalette();
                Assert.Equal("Handle: " + block.Handle, vm.EntityHandleDisplay);

                vm.SelectedRoleItem = vm.AvailableRoles.Single(r => r.Value == ViewportRole.Plan);
                vm.PageNumber = 3;
                vm.SelectedAnnotationScale = vm.AvailableScales.Single(s => s.Name == "1:50");

                var data = LayoutStore.LoadViewportMapping(block);
                // Choosing 1:50 stores CustomScale as 1 / 50 = 0.02 and sets the block reference's
                // X scale to 50.
                Assert.Equal((ViewportRole.Plan, 3, 0.02), (data.Role, data.PageNumber, data.CustomScale));
                Assert.Equal(50.0, Open<BlockReference>(block).ScaleFactors.X);
                Assert.Equal("VP: Pg 3 | 3 | Plan View | 1:50 (0.02)", Label(block).Text);

                // A named scale whose ratio has no short decimal form is kept whole.
                vm.SelectedAnnotationScale = vm.AvailableScales.Single(s => s.DrawingUnits == 48);
                Assert.Equal(48.0, Open<BlockReference>(block).ScaleFactors.X);
                // Clearing and then reselecting makes the palette load the block again from what
                // was stored. Finding the 48-unit scale once more shows that the stored value maps
                // back to that same named scale.
                doc.Editor.SetImpliedSelection(new ObjectId[0]);
                doc.Editor.SetImpliedSelection(new[] { block });
                Assert.Equal(48.0, vm.SelectedAnnotationScale?.DrawingUnits);
            }
            finally
            {
                AcApp.DocumentManager.Close(doc);
            }
            // After the document is closed, the palette no longer holds a view model.
            Assert.Null(BoundaryPaletteSet.GetViewModel());
        }

        [Fact]
        public void SelectionHandsOnlySmartBlocksAndCurvesToThePalette()
        {
            var doc = PluginHost.Open();
            var block = SmartBlock(doc.Database);
            LayoutStore.SaveViewportMapping(block, new ViewportData { Role = ViewportRole.Legend, PageNumber = 7, CustomScale = 0.01 });
            // Tree is built with the same boundary and VPROLE attribute as block; it differs only
            // by its name and its missing mapping. The next test shows that a missing mapping
            // alone does not keep a block out of the palette.
            var other = SmartBlock(doc.Database, "Tree");
            var curve = Append(doc.Database, new Circle(new Point3d(0, 0, 0), Vector3d.ZAxis, 2));
            var text = Append(doc.Database, new DBText { TextString = "note" });
            try
            {
                var vm = OpenPalette();

                // Tree and the text are left out, so the palette shows block alone. Its
                // CustomScale of 0.01 appears as 1:100.
                doc.Editor.SetImpliedSelection(new[] { block, other, text });
                Assert.Equal(("Handle: " + block.Handle, "Legend", (int?)7, "1:100"),
                    (vm.EntityHandleDisplay, vm.SelectedRoleItem.Label, vm.PageNumber, vm.SelectedAnnotationScale.Name));
                doc.Editor.SetImpliedSelection(new[] { block, curve, other });
                // block and the circle are counted, Tree is not.
                Assert.Equal("2 blocks selected", vm.EntityHandleDisplay);
                doc.Editor.SetImpliedSelection(new ObjectId[0]);
                Assert.False(vm.IsEntitySelected);
            }
            finally
            {
                AcApp.DocumentManager.Close(doc);
            }
        }

        [Fact]
        public void ABlockWithoutMappingLoadsTheDefaultsIntoThePalette()
        {
            var doc = PluginHost.Open();
            var mapped = SmartBlock(doc.Database);
            LayoutStore.SaveViewportMapping(mapped, new ViewportData { PageNumber = 5, ShowHatching = true, ShowLabel = false });
            var unmapped = SmartBlock(doc.Database);
            try
            {
                var vm = OpenPalette();

                // Selecting the mapped block first shows that none of its values carry over to the
                // unmapped one: page 1, hatching off and label on are the defaults.
                doc.Editor.SetImpliedSelection(new[] { mapped });
                doc.Editor.SetImpliedSelection(new[] { unmapped });

                Assert.Equal(((int?)1, false, true), (vm.PageNumber, vm.ShowHatching, vm.ShowLabel));

                // Hatching turned on for the unmapped block shows again when it is selected again.
                vm.ShowHatching = true;
                // Selecting the mapped block in between reloads its values, so the hatching seen
                // again must have been stored on the unmapped block.
                doc.Editor.SetImpliedSelection(new[] { mapped });
                doc.Editor.SetImpliedSelection(new[] { unmapped });
                Assert.True(vm.ShowHatching);
            }
            finally
            {
                AcApp.DocumentManager.Close(doc);
            }
        }

        [Fact]
        public void PaletteShowsAndHidesTheHatchAndClearsTheMapping()
        {
            var doc = PluginHost.Open();
            var block = SmartBlock(doc.Database);
            LayoutStore.SaveViewportMapping(block, new ViewportData { Role = ViewportRole.Plan, PageNumber = 1 });
            doc.Editor.SetImpliedSelection(new[] { block });
            try
            {
                var vm = OpenPalette();
                // Hatches are counted in the block's definition, not in model space.
                int Hatches() => Definition(block).Cast<ObjectId>().Count(id => Open<DBObject>(id) is Hatch);

                vm.ShowHatching = true;
                Assert.Equal((1, true), (Hatches(), LayoutStore.LoadViewportMapping(block).ShowHatching));
                vm.ShowHatching = false;
                Assert.Equal((0, false), (Hatches(), LayoutStore.LoadViewportMapping(block).ShowHatching));
                vm.ClearEntityCommand.Execute(null);
                Assert.Null(LayoutStore.LoadViewportMapping(block));
                Assert.False(vm.HasExistingMapping);
            }
            finally
            {
                AcApp.DocumentManager.Close(doc);
            }
        }

        /// <summary>
        /// A blockScale of 0 means the block must stay at its starting scale of 1. An error leaves
        /// no mapping and the scale unchanged. Empty text is no error and saves a mapping while
        /// leaving the scale at 1. The text 0.01 sets the scale to 1 / 0.01 = 100.
        /// </summary>
        [Theory]
        [InlineData("1/480", true, 0.0)]
        [InlineData("-1", true, 0.0)]
        [InlineData("", false, 0.0)]
        [InlineData("0.01", false, 100.0)]
        public void ScaleTextIsCheckedBeforeItIsSaved(string text, bool error, double blockScale)
        {
            var doc = PluginHost.Open();
            var block = SmartBlock(doc.Database);
            doc.Editor.SetImpliedSelection(new[] { block });
            try
            {
                var vm = OpenPalette();

                vm.CustomScaleText = text;

                Assert.Equal(error, vm.HasScaleError);
                Assert.Equal(error, LayoutStore.LoadViewportMapping(block) == null);
                Assert.Equal(blockScale == 0 ? 1.0 : blockScale, Open<BlockReference>(block).ScaleFactors.X);
            }
            finally
            {
                AcApp.DocumentManager.Close(doc);
            }
        }

        // ---- helpers -----------------------------------------------------------------------

        /// <summary>
        /// GR_Palette behind the gate: BoundaryPaletteSet.Show builds the palette (its view over a new
        /// view model), turns the monitor on and loads the current selection.
        /// </summary>
        private static BoundaryRoleViewModel OpenPalette()
        {
            BoundaryPaletteSet.Show();
            return BoundaryPaletteSet.GetViewModel();
        }

        /// <summary>Runs an action, then puts the shared settings and their file back.</summary>
        private static void KeepingSettings(Action action)
        {
            // Both the settings object and the file text are captured; null means no file existed.
            var store = GlobalSettingsStore.Instance;
            var settings = store.Settings;
            string file = File.Exists(store.SettingsFilePath) ? File.ReadAllText(store.SettingsFilePath) : null;
            try { action(); }
            finally
            {
                store.UpdateSettings(settings);
                // The file is restored after UpdateSettings. Its old text, or its absence, is
                // therefore what remains, even if UpdateSettings writes the file.
                if (file == null) File.Delete(store.SettingsFilePath);
                else File.WriteAllText(store.SettingsFilePath, file);
            }
        }

        /// <summary>A store loading its file afresh, as at the plug-in's next start.</summary>
        private static GlobalSettingsStore FreshSettingsStore() =>
            (GlobalSettingsStore)Activator.CreateInstance(typeof(GlobalSettingsStore), nonPublic: true);

        /// <summary>A block reference in model space (a Smart Block: boundary and VPROLE attribute).</summary>
        private static ObjectId SmartBlock(Database db, string name = "GR_VP_Main")
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                // The definition is built only for the first reference of a given name; later
                // calls reuse it. The boundary is a closed 10 by 5 rectangle from four vertices.
                if (!table.Has(name))
                {
                    var def = new BlockTableRecord { Name = name };
                    table.Add(def);
                    var boundary = new Polyline { Closed = true };
                    foreach (var (x, y) in new[] { (0, 0), (10, 0), (10, 5), (0, 5) })
                        boundary.AddVertexAt(boundary.NumberOfVertices, new Point2d(x, y), 0, 0, 0);
                    def.AppendEntity(boundary);
                    def.AppendEntity(new AttributeDefinition(new Point3d(1, 1, 0), string.Empty, "VPROLE", "Role", ObjectId.Null));
                }
                var reference = new BlockReference(Point3d.Origin, table[name]);
                // The reference is added to model space in this same transaction, before its
                // attributes are appended.
                var id = Append(db, reference, tr);
                // A new block reference gets no attributes by itself, so one is made from each
                // attribute definition, placed by the reference's transform.
                foreach (ObjectId defId in (BlockTableRecord)tr.GetObject(table[name], OpenMode.ForRead))
                {
                    if (!(tr.GetObject(defId, OpenMode.ForRead) is AttributeDefinition attDef)) continue;
                    var attribute = new AttributeReference();
                    attribute.SetAttributeFromBlock(attDef, reference.BlockTransform);
                    reference.AttributeCollection.AppendAttribute(attribute);
                }
                tr.Commit();
                return id;
            }
        }

        private static ObjectId Append(Database db, Entity entity, Transaction outer = null)
        {
            // This commits only a transaction it started itself; a caller's outer transaction is
            // left for the caller to commit.
            var tr = outer ?? db.TransactionManager.StartTransaction();
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var id = space.AppendEntity(entity);
            if (outer == null) tr.Commit();
            return id;
        }

        private static T Open<T>(ObjectId id) where T : DBObject
        {
            using (var tr = id.Database.TransactionManager.StartTransaction())
            {
                var obj = (T)tr.GetObject(id, OpenMode.ForRead);
                tr.Commit();
                return obj;
            }
        }

        private static BlockTableRecord Definition(ObjectId reference) =>
            Open<BlockTableRecord>(Open<BlockReference>(reference).BlockTableRecord);

        /// <summary>The Smart Block's VPROLE attribute: its text and height.</summary>
        private static (string Text, double Height) Label(ObjectId block)
        {
            // Single requires exactly one attribute on the block, the VPROLE one that SmartBlock
            // adds.
            var attribute = Open<AttributeReference>(Open<BlockReference>(block).AttributeCollection.Cast<ObjectId>().Single());
            return (attribute.TextString, attribute.Height);
        }
    }
}
