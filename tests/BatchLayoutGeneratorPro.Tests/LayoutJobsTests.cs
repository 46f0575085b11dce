/*
 * Exercises the layout jobs end to end against a live drawing: templates are drawn as paper-space
 * layouts, an assembly of their pages is saved, inserted as GR_ blocks in model space, given page
 * numbers, then turned into sheets, synced or renumbered. PluginHost opens the drawing and feeds
 * typed answers to the prompts, and each test then checks the drawing itself. Every test builds
 * its own drawing, so tests share no state except GlobalSettingsStore, which the renumber test
 * changes only briefly. Positions asserted below follow from the template viewport centres plus
 * the insertion point.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using App.Licensing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using BatchLayoutGeneratorPro.Models;
using BatchLayoutGeneratorPro.ViewModels;
using Xunit;

namespace BatchLayoutGeneratorPro.Tests
{
    /// <summary>
    /// GR_InsertAssembly, GR_GenerateLayouts, GR_SyncLayouts and GR_RenumberLayouts, each run from
    /// the code after the licence check with the answers the command's prompts would pass.
    /// </summary>
    public class LayoutJobsTests
    {
        // ---- the drawing a user makes ---------------------------------------------------------

        /// <summary>A paper-space layout made current (its overall viewport appears), then viewports drawn on it at 1:1.</summary>
        private static void DrawTemplate(string name, params (double X, double Y, double W, double H)[] viewports)
        {
            // The layout must be current while its viewports are added, so that the overall paper
            // viewport exists first and the drawn ones are numbered after it.
            var lm = LayoutManager.Current;
            lm.CreateLayout(name);
            lm.CurrentLayout = name;
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layout = (Layout)tr.GetObject(lm.GetLayoutId(name), OpenMode.ForRead);
                var paper = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
                foreach (var v in viewports)
                {
                    // Setting ViewHeight equal to the frame height makes each viewport show model
                    // space at 1:1.
                    var vp = new Viewport { CenterPoint = new Point3d(v.X, v.Y, 0), Width = v.W, Height = v.H, ViewHeight = v.H, On = true };
                    paper.AppendEntity(vp);
                    tr.AddNewlyCreatedDBObject(vp, true);
                }
                tr.Commit();
            }
            lm.CurrentLayout = "Model";
        }

        /// <summary>Templates "Plan A" (two viewports) and "Plan B" (one) on A3 paper.</summary>
        private static void DrawPlanTemplates()
        {
            DrawTemplate("Plan A", (110, 150, 200, 150), (320, 150, 180, 150));
            DrawTemplate("Plan B", (210, 150, 400, 250));
        }

        /// <summary>As GR_Assemblies saves it: one page per ticked layout, numbered in order.</summary>
        private static LayoutAssembly SaveAssembly(Database db, string name, string dwtPath, params string[] layouts)
        {
            var assembly = new LayoutAssembly { Name = name, DWTPath = dwtPath, IsActive = true };
            for (int i = 0; i < layouts.Length; i++)
                assembly.PageList.Add(new LayoutPage(layouts[i], pageIndex: i, sourceLayoutName: layouts[i]));
            // Saving stores exactly this one-item list, so the drawing holds a single assembly,
            // which Insert relies on.
            LayoutStore.SaveAssemblies(db, new List<LayoutAssembly> { assembly });
            return assembly;
        }

        /// <summary>GR_InsertAssembly after the licence check, for a drawing with one usable assembly.</summary>
        private static string Insert(Document doc, string point)
        {
            // The point is sent as typed input plus a newline, which answers the GetPoint prompt
            // inside the callback.
            return PluginHost.Run(point + "\n", () =>
            {
                // Single throws unless exactly one active assembly with pages is stored.
                var assembly = LayoutStore.LoadAssemblies(doc.Database).Single(a => a.IsActive && a.PageList.Count > 0);
                var res = doc.Editor.GetPoint(new PromptPointOptions("\nPick insertion point"));
                // The picked point is in the current UCS, so it is turned into world coordinates
                // before insertion.
                LayoutInserter.InsertAssembly(assembly, res.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem));
            });
        }

        /// <summary>The GR_ block references in model space by block name.</summary>
        private static Dictionary<string, BlockReference> ModelBlocks(Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Filtering on the GR_ prefix keeps only the plug-in's sheet and viewport blocks,
                // and ToDictionary requires their names to be unique.
                var result = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>()
                    .Where(b => b.Name.StartsWith("GR_")).ToDictionary(b => b.Name);
                tr.Commit();
                return result;
            }
        }

        /// <summary>As GR_Palette sets a block's page and scale: the mapping saved, the block scaled to 1/scale.</summary>
        private static void SetPage(ObjectId block, int page, double scale = 0)
        {
            // This assumes the block already carries a mapping from insertion; unlike the renumber
            // loop, it does not fall back to a new ViewportData.
            var data = LayoutStore.LoadViewportMapping(block);
            data.PageNumber = page;
            data.CustomScale = scale;
            LayoutStore.SaveViewportMapping(block, data);
            // A scale of 0 leaves the block size alone; for example, 0.02 scales the block by
            // 1/0.02 = 50.
            if (scale > 0) ViewportHelpers.ApplyBlockScale(block, 1.0 / scale);
        }

        /// <summary>A drawing with "Plan A"/"Plan B" templates and the assembly "Road" inserted at the origin.</summary>
        private static Document InsertedRoad()
        {
            var doc = PluginHost.Open();
            DrawPlanTemplates();
            SaveAssembly(doc.Database, "Road", string.Empty, "Plan A", "Plan B");
            Insert(doc, "0,0");
            return doc;
        }

        /// <summary>Viewports of a layout by number: view centre, view height and scale.</summary>
        private static Dictionary<int, Viewport> Viewports(Database db, string layoutName)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layout = (Layout)tr.GetObject(((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead)).GetAt(layoutName), OpenMode.ForRead);
                var result = layout.GetViewports().Cast<ObjectId>().Select(id => (Viewport)tr.GetObject(id, OpenMode.ForRead)).ToDictionary(v => v.Number);
                tr.Commit();
                return result;
            }
        }

        /// <summary>
        /// Formats as "sheets/viewports " followed by the warnings joined with " | ", so a run with
        /// no warnings still ends in a space, as in "2/3 ".
        /// </summary>
        private static string Report(LayoutChangeSet r) => $"{r.SheetCount}/{r.ViewportCount} " + string.Join(" | ", r.Warnings);

        // ---- one test per job ----------------------------------------------------------------

        [Fact]
        public void InsertAssemblyPutsEachPageInModelSpaceLeftToRight()
        {
            var doc = PluginHost.Open();
            DrawPlanTemplates();
            var saved = SaveAssembly(doc.Database, "Road", string.Empty, "Plan A", "Plan B");
            // Marking a viewport entry on the Plan B page as repeating should reach the inserted
            // block's mapping, checked at the end of this test.
            saved.PageList[1].ViewportDataList.Add(new ViewportData { RepeatOnAllPages = true });
            LayoutStore.SaveAssemblies(doc.Database, new List<LayoutAssembly> { saved });

            string output = Insert(doc, "100,50");

            // Three frames are the two Plan A viewports plus the single Plan B viewport.
            Assert.Contains("Assembly \"Road\": 2 page(s), 3 viewport frame(s) inserted, 3 mapping(s) attached.", output);
            var blocks = ModelBlocks(doc.Database);
            Assert.Equal(new[] { "GR_Sheet_Plan A", "GR_Sheet_Plan B", "GR_VP_Plan A_1", "GR_VP_Plan A_2", "GR_VP_Plan B_1" }, blocks.Keys.OrderBy(k => k));
            Assert.Equal(new Point3d(100, 50, 0), blocks["GR_Sheet_Plan A"].Position);
            // The Plan B sheet sits 470 units to the right of the Plan A sheet, so its blocks
            // shift by 470 in X.
            Assert.Equal(new Point3d(570, 50, 0), blocks["GR_Sheet_Plan B"].Position);
            // This is the template viewport centre (320,150) plus the insertion point (100,50).
            Assert.Equal(new Point3d(420, 200, 0), blocks["GR_VP_Plan A_2"].Position);
            var extents = blocks["GR_VP_Plan B_1"].GeometricExtents;
            // The frame keeps the template viewport's 400 by 250 size because the templates are
            // drawn at 1:1.
            Assert.Equal((400.0, 250.0), (extents.MaxPoint.X - extents.MinPoint.X, extents.MaxPoint.Y - extents.MinPoint.Y));
            var data = LayoutStore.LoadViewportMapping(blocks["GR_VP_Plan B_1"].ObjectId);
            Assert.Equal((saved.AssemblyId.ToString(), "Road", "Plan B", "Plan B"), (data.AssemblyId, data.AssemblyName, data.PageName, data.AssemblyViewportTag));
            Assert.True(data.RepeatOnAllPages);
        }

        [Fact]
        public void GenerateLayoutsMakesASheetPerPageShowingItsBlocks()
        {
            var doc = InsertedRoad();
            var blocks = ModelBlocks(doc.Database);
            // Only this block gets a custom scale; the second Plan A block shares page 1 at the
            // default.
            SetPage(blocks["GR_VP_Plan A_1"].ObjectId, 1, scale: 0.02);
            SetPage(blocks["GR_VP_Plan A_2"].ObjectId, 1);
            SetPage(blocks["GR_VP_Plan B_1"].ObjectId, 2);

            LayoutChangeSet result = null;
            // The typed answer ALL selects every INSERT in the drawing, including the two sheet
            // blocks.
            PluginHost.Run("ALL\n", () =>
            {
                var sel = doc.Editor.GetSelection(new PromptSelectionOptions(), new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT") }));
                result = LayoutSynchronizer.GenerateLayouts(doc, sel.Value.GetObjectIds());
            });

            Assert.Equal("2/3 ", Report(result));
            // Skip(4) passes over Model, Layout1 and the two templates, which leaves only the
            // generated sheets.
            Assert.Equal(new[] { "Road - Plan A - 1", "Road - Plan B - 2" }, doc.Database.Layouts().Skip(4));
            var sheet = Viewports(doc.Database, "Road - Plan A - 1");
            // Viewport 1 is the layout's overall viewport, so the drawn ones start at 2; the view
            // height 7500 comes from the template height 150 divided by the scale 0.02.
            Assert.Equal((new Point2d(110, 150), 0.02, 7500.0), (sheet[2].ViewCenter, sheet[2].CustomScale, sheet[2].ViewHeight));
            Assert.Equal((new Point2d(320, 150), 1.0), (sheet[3].ViewCenter, sheet[3].CustomScale));
            // The Plan B block lies at 210 + 470 = 680 in X, so the sheet centres its view there.
            Assert.Equal(new Point2d(680, 150), Viewports(doc.Database, "Road - Plan B - 2")[2].ViewCenter);
            // Generation writes the new sheet viewport's handle back into the block's mapping, and
            // sync can follow that handle.
            Assert.Equal(sheet[2].Handle.ToString(), LayoutStore.LoadViewportMapping(blocks["GR_VP_Plan A_1"].ObjectId).MappedViewportHandle);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SyncLayoutsMakesTheViewportFollowAMovedRescaledBlock(bool entire)
        {
            var doc = InsertedRoad();
            var block = ModelBlocks(doc.Database)["GR_VP_Plan A_1"].ObjectId;
            SetPage(block, 1);
            // Null passes no typed input, since GenerateLayouts here is handed its block directly.
            PluginHost.Run(null, () => LayoutSynchronizer.GenerateLayouts(doc, new[] { block }));
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                ((BlockReference)tr.GetObject(block, OpenMode.ForWrite)).Position = new Point3d(5000, 2000, 0);
                tr.Commit();
            }
            SetPage(block, 1, scale: 0.01);

            // The entire-drawing branch calls the command's private collector through reflection,
            // so renaming that method breaks this test.
            var selected = entire
                ? (List<ObjectId>)typeof(Commands).GetMethod("GetAllViewportBlocksInModelSpace", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { doc.Database })
                : new List<ObjectId> { block };
            LayoutChangeSet result = null;
            string output = PluginHost.Run(null, () => result = LayoutSynchronizer.SyncExistingLayouts(doc, selected));

            Assert.Equal(entire ? 3 : 1, selected.Count);
            // Both selections report one sheet and one viewport, because only the page-1 block has
            // a generated sheet to update.
            Assert.Equal("1/1 ", Report(result));
            Assert.Contains("Sheet \"Road - Plan A - 1\" synced (1 viewport(s) updated).", output);
            var vp = Viewports(doc.Database, "Road - Plan A - 1")[2];
            // The view follows the block's new position, and the height is 150 / 0.01 = 15000.
            Assert.Equal((new Point2d(5000, 2000), 0.01, 15000.0), (vp.ViewCenter, vp.CustomScale, vp.ViewHeight));
        }

        /// <summary>Four one-page frames; the last two stand at X 2000 and 2000.00003, a tie after rounding.</summary>
        [Theory]
        [InlineData("LeftToRight", "B A D C")]
        [InlineData("RightToLeft", "D C B A")]
        [InlineData("TopToBottom", "B D A C")]
        [InlineData("BottomToTop", "A C B D")]
        [InlineData("SelectionOrder", "C A D B")]
        public void RenumberLayoutsNumbersBlocksFromTheStartInTheDirection(string direction, string expected)
        {
            var doc = PluginHost.Open();
            var db = doc.Database;
            DrawTemplate("One", (210, 148.5, 300, 200));
            SaveAssembly(db, "Road", string.Empty, "One");
            var names = new[] { "A", "B", "C", "D" };
            var points = new[] { "0,0", "0,1000", "2000,0", "2000.00003,1000" };
            var ids = new Dictionary<string, ObjectId>();
            for (int i = 0; i < 4; i++)
            {
                Insert(doc, points[i]);
                // Each insert adds one viewport frame, and removing the ones already recorded
                // leaves the frame this insert just added.
                ids[names[i]] = ModelBlocks(db).Where(b => b.Key.StartsWith("GR_VP_")).Select(b => b.Value.ObjectId).Except(ids.Values).Single();
            }
            var selection = "C A D B".Split(' ').Select(n => ids[n]).ToList();
            var settings = GlobalSettingsStore.Instance.Settings;
            bool shown = settings.ShowAssemblyName;
            // Forcing ShowAssemblyName on puts "Road" in the label checked below; the finally
            // block restores the shared singleton for other tests.
            settings.ShowAssemblyName = true;
            try
            {
                // The command's loop after its prompts (start 5, the direction keyword).
                int next = 5;
                // The points form two columns and two rows; X 2000 and 2000.00003 count as equal,
                // so within a column the higher Y comes first. LeftToRight therefore gives B A D
                // C, where unrounded X would give B A C D.
                foreach (var block in ViewportBlockSorter.SortViewports(ViewportBlockSorter.CollectViewports(db, selection), direction))
                {
                    // A block with no stored mapping gets a fresh ViewportData, so renumbering
                    // never meets null.
                    var vd = LayoutStore.LoadViewportMapping(block.BlockId) ?? new ViewportData();
                    vd.PageNumber = next++;
                    LayoutStore.SaveViewportMapping(block.BlockId, vd);
                    ViewportHelpers.SetRoleAttribute(block.BlockId, ViewportHelpers.BuildViewportLabel(vd, settings, db));
                }
            }
            finally { settings.ShowAssemblyName = shown; }

            var pages = names.ToDictionary(n => n, n => LayoutStore.LoadViewportMapping(ids[n]).PageNumber);
            // Sorting by page number lists the blocks in the order the loop reached them.
            Assert.Equal(expected, string.Join(" ", pages.OrderBy(p => p.Value).Select(p => p.Key)));
            Assert.Equal(5, pages.Values.Min());
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The first letter of the expected order is the block that received page 5.
                var br = (BlockReference)tr.GetObject(ids[expected.Substring(0, 1)], OpenMode.ForRead);
                var label = (AttributeReference)tr.GetObject(br.AttributeCollection.Cast<ObjectId>().Single(), OpenMode.ForRead);
                Assert.Equal("VP: Pg 5 | Road | One | Fit", label.TextString);
                tr.Commit();
            }
        }

        // ---- the rules these rest on ---------------------------------------------------------

        [Fact]
        public void GeneratedSheetsAreGroupedByPageAndNamedFromThePageThenTheBlock()
        {
            var doc = InsertedRoad();
            var blocks = ModelBlocks(doc.Database);
            SetPage(blocks["GR_VP_Plan A_1"].ObjectId, 1);
            SetPage(blocks["GR_VP_Plan A_2"].ObjectId, 1);
            // Page 3 has no entry in the two-page assembly, so its sheet is named from the block's
            // own page, "Plan B"; page 1 takes the assembly's page name.
            SetPage(blocks["GR_VP_Plan B_1"].ObjectId, 3);
            // A user-made layout with the name generation will use should be replaced, and a
            // warning reports this.
            LayoutManager.Current.CreateLayout("Road - Plan A - 1");

            LayoutChangeSet result = null;
            // Only one page-1 block is selected, yet the count is 2/3, so every block on a
            // selected page goes onto its sheet.
            PluginHost.Run(null, () => result = LayoutSynchronizer.GenerateLayouts(doc, new[] { blocks["GR_VP_Plan A_2"].ObjectId, blocks["GR_VP_Plan B_1"].ObjectId }));

            Assert.Equal("2/3 Replaced existing layout \"Road - Plan A - 1\".", Report(result));
            Assert.Equal(new[] { "Road - Plan A - 1", "Road - Plan B - 3" }, result.Names);
            Assert.Equal(new Point2d(680, 150), Viewports(doc.Database, "Road - Plan B - 3")[2].ViewCenter);
        }

        [Fact]
        public void GenerateSkipsAndWarns()
        {
            var doc = InsertedRoad();
            var blocks = ModelBlocks(doc.Database);
            var block = blocks["GR_VP_Plan B_1"].ObjectId;
            SetPage(block, 1);
            // GenerateLayouts is called with a list of block ids and returns the report string.
            string Generate(params ObjectId[] ids) => Report(LayoutSynchronizer.GenerateLayouts(doc, ids));

            // A sheet block carries no viewport mapping, so nothing is generated; this call runs
            // outside PluginHost.Run.
            string sheetOnly = Generate(blocks["GR_Sheet_Plan B"].ObjectId);
            string first = null, again = null, orphan = null;
            // The second run finds the sheet the first run made and skips the page rather than
            // replacing it.
            PluginHost.Run(null, () => { first = Generate(block); again = Generate(block); });
            // Saving an empty list removes the assembly, so the block's stored assembly id no
            // longer resolves.
            LayoutStore.SaveAssemblies(doc.Database, new List<LayoutAssembly>());
            PluginHost.Run(null, () => orphan = Generate(block));

            Assert.Equal("0/0 None of the selected objects are viewport Smart Blocks carrying a valid assembly ID and page number.", sheetOnly);
            Assert.Equal("1/1 ", first);
            Assert.StartsWith("0/0 Skipped Page 1: Layout \"Road - Plan A - 1\" already exists", again);
            Assert.Contains("was not found in the Named Object Dictionary", orphan);
        }

        [Fact]
        public void SyncFindsARenamedSheetByItsStampAndSkipsAPageWithNone()
        {
            var doc = InsertedRoad();
            var blocks = ModelBlocks(doc.Database);
            SetPage(blocks["GR_VP_Plan A_1"].ObjectId, 1);
            SetPage(blocks["GR_VP_Plan B_1"].ObjectId, 2);
            PluginHost.Run(null, () => LayoutSynchronizer.GenerateLayouts(doc, new[] { blocks["GR_VP_Plan A_1"].ObjectId }));
            // The rename leaves the layout's stamp in place, and sync must find the sheet by that
            // stamp.
            LayoutManager.Current.RenameLayout("Road - Plan A - 1", "Sheet 01");

            LayoutChangeSet result = null;
            PluginHost.Run(null, () => result = LayoutSynchronizer.SyncExistingLayouts(doc, blocks.Values.Select(b => b.ObjectId)));

            // Page 2 was never generated and has no stamp or matching name, so it is skipped with
            // a warning while page 1 still syncs.
            Assert.Equal("1/1 Assembly \"Road\" / Page 2: no stamped or name-matched layout found – run GR_GenerateLayouts first. Skipped.", Report(result));
            Assert.Equal(new[] { "Sheet 01" }, result.Names);
        }

        [Fact]
        public void AssemblyMappingsAndStampsSurviveSavingAndReopeningTheDrawing()
        {
            var doc = InsertedRoad();
            var block = ModelBlocks(doc.Database)["GR_VP_Plan B_1"].ObjectId;
            SetPage(block, 1, scale: 0.05);
            PluginHost.Run(null, () => LayoutSynchronizer.GenerateLayouts(doc, new[] { block }));
            var many = Enumerable.Range(1, 40).Select(i => "Layout with a long name " + i).ToArray();
            // Forty long page names push the serialized assemblies past 4000 characters, so the
            // round trip covers a long stored payload.
            var big = new LayoutAssembly { Name = "Big", IsActive = false, PageList = many.Select((n, i) => new LayoutPage(n, i, n)).ToList() };
            var assemblies = LayoutStore.LoadAssemblies(doc.Database).Concat(new[] { big }).ToList();
            LayoutStore.SaveAssemblies(doc.Database, assemblies);
            string file = Path.Combine(Path.GetTempPath(), "layout-jobs-roundtrip.dwg");
            doc.Database.SaveAs(file, DwgVersion.Current);

            var reopened = PluginHost.Open(file);
            var reBlock = ModelBlocks(reopened.Database)["GR_VP_Plan B_1"].ObjectId;
            string stamp;
            using (var tr = reopened.Database.TransactionManager.StartTransaction())
            {
                stamp = LayoutStore.LoadLayoutMetadata((Layout)tr.GetObject(LayoutManager.Current.GetLayoutId("Road - Plan A - 1"), OpenMode.ForRead)).ToString();
                tr.Commit();
            }

            Assert.True(LayoutAssembly.SerializeCollection(assemblies).Length > 4000);
            Assert.Equal(LayoutAssembly.SerializeCollection(assemblies), LayoutAssembly.SerializeCollection(LayoutStore.LoadAssemblies(reopened.Database)));
            Assert.Equal(LayoutStore.LoadViewportMapping(block).ToJson(), LayoutStore.LoadViewportMapping(reBlock).ToJson());
            // The stamp holds the first eight characters of the assembly id and the page number.
            Assert.Equal("Assembly[" + assemblies[0].AssemblyId.ToString().Substring(0, 8) + "] / Page 1", stamp);
            // The sheet is named from page 1 (Plan A) but shows the Plan B block, centred at
            // 680,150 with the block's 0.05 scale.
            Assert.Equal((new Point2d(680, 150), 0.05), (Viewports(reopened.Database, "Road - Plan A - 1")[2].ViewCenter, Viewports(reopened.Database, "Road - Plan A - 1")[2].CustomScale));
        }

        [Fact]
        public void InsertAndGenerateReadTheTemplateFile()
        {
            PluginHost.Open();
            DrawPlanTemplates();
            string template = Path.Combine(Path.GetTempPath(), "layout-jobs-template.dwt");
            // The templates are drawn in a first drawing and saved as a .dwt; the second drawing
            // has no Plan layouts of its own.
            Application.DocumentManager.MdiActiveDocument.Database.SaveAs(template, DwgVersion.Current);
            var doc = PluginHost.Open();
            SaveAssembly(doc.Database, "Ext", template, "Plan A", "Plan B");

            Insert(doc, "0,0");
            var blocks = ModelBlocks(doc.Database);
            SetPage(blocks["GR_VP_Plan A_1"].ObjectId, 1);
            LayoutChangeSet result = null;
            PluginHost.Run(null, () => result = LayoutSynchronizer.GenerateLayouts(doc, new[] { blocks["GR_VP_Plan A_1"].ObjectId }));

            // Five blocks are two sheets and three frames, all read from the template file.
            Assert.Equal(5, blocks.Count);
            Assert.Equal("1/1 ", Report(result));
            // Only the generated sheet is added, so the template's layouts are not copied into the
            // drawing.
            Assert.Equal(new[] { "Model", "Layout1", "Ext - Plan A - 1" }, doc.Database.Layouts());
            Assert.Equal(new Point2d(110, 150), Viewports(doc.Database, "Ext - Plan A - 1")[2].ViewCenter);

            // A layout of the drawing's own that shares its name with the template's is kept, not
            // taken over as the new sheet.
            LayoutManager.Current.CreateLayout("Plan B");
            SetPage(blocks["GR_VP_Plan B_1"].ObjectId, 2);
            PluginHost.Run(null, () => result = LayoutSynchronizer.GenerateLayouts(doc, new[] { blocks["GR_VP_Plan B_1"].ObjectId }));
            Assert.Equal(new[] { "Model", "Layout1", "Ext - Plan A - 1", "Plan B", "Ext - Plan B - 2" }, doc.Database.Layouts());
        }

        [Theory]
        [InlineData("layout-jobs-missing.dwt", "Plan A", "Template file not found: \"{0}\". Aborting.")]
        [InlineData("", "Gone", "Layout for page \"Gone\" not found in source. Skipping.")]
        public void InsertReportsAMissingTemplateFileOrLayout(string file, string layout, string message)
        {
            var doc = PluginHost.Open();
            DrawPlanTemplates();
            // An empty path makes the drawing itself the source, where the layout "Gone" does not
            // exist.
            string path = file.Length == 0 ? string.Empty : Path.Combine(Path.GetTempPath(), file);
            SaveAssembly(doc.Database, "Road", path, layout);

            string output = Insert(doc, "0,0");

            // string.Format fills in the path only for the missing-file message, which has a
            // placeholder.
            Assert.Contains(string.Format(message, path), output);
            // Either failure leaves model space without any GR_ block.
            Assert.Empty(ModelBlocks(doc.Database));
        }
    }
}
