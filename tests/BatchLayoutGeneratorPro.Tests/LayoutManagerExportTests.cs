/*
 * Each test drives the layout manager or batch exporter view model and then checks both its rows
 * and the layouts the drawing really holds. Drawings come from DrawingWith, which records every
 * one so that Dispose can close any the test left open. Show counts the host's shown windows
 * before the open call and takes the single new one, so the test fails if the call shows no window
 * or more than one. The naming and validation tests build view models straight from items carrying
 * ObjectId.Null and need no drawing. Messages are checked in the text that PluginHost.Run returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using App.Licensing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using BatchLayoutGeneratorPro.Models;
using BatchLayoutGeneratorPro.ViewModels;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BatchLayoutGeneratorPro.Tests
{
    /// <summary>
    /// GR_LayoutManager and GR_EXPORTLAYOUT behind the licence gate: the windows are opened through
    /// LayoutWindowCoordinator as the commands do, and driven through the commands of the view
    /// model each window hands to its bindings. The coordinator keeps one window per kind, tied to
    /// a drawing: every drawing a test opens is closed after it, which tears its window down.
    /// </summary>
    public class LayoutManagerExportTests : IDisposable
    {
        /// <summary>
        /// Every drawing DrawingWith opened, in the order opened; a test may close one itself, so
        /// this list can hold disposed entries.
        /// </summary>
        private readonly List<Document> _drawings = new List<Document>();

        public void Dispose()
        {
            // Skipping disposed drawings means one that a test already closed is not closed a
            // second time; each close also removes the window tied to that drawing.
            foreach (var doc in _drawings.Where(d => !d.IsDisposed)) AcApp.DocumentManager.Close(doc);
        }

        /// <summary>
        /// Gives a fresh drawing exactly the named layouts in tab order: the first name replaces
        /// the default "Layout1" and the rest are created after it, so ("Plan", "Section") yields
        /// Model, Plan, Section. At least one name is required, because names[0] is read with no
        /// check.
        /// </summary>
        private Document DrawingWith(params string[] names)
        {
            var doc = PluginHost.Open();
            _drawings.Add(doc);
            // LayoutManager.Current acts on the active drawing, which is the one Open has just
            // returned.
            LayoutManager.Current.RenameLayout("Layout1", names[0]);
            foreach (var name in names.Skip(1)) LayoutManager.Current.CreateLayout(name);
            return doc;
        }

        /// <summary>Runs what the command runs after the licence gate; returns the one window it handed to the host.</summary>
        private static Window Show(Action<Document, Editor> open, Document doc)
        {
            // Only windows shown after this count belong to this call; Single then throws if there
            // is none or more than one.
            int shown = AcApp.ShownWindows.Count;
            // Empty input leaves any prompt unanswered, and the captured output is dropped here.
            PluginHost.Run("", () => open(doc, doc.Editor));
            return (Window)AcApp.ShownWindows.Skip(shown).Single();
        }

        private static BulkLayoutManagerViewModel OpenManager(Document doc) =>
            (BulkLayoutManagerViewModel)Show(LayoutWindowCoordinator.OpenBulkLayoutManager, doc).DataContext;

        private static LayoutRenameItem Select(BulkLayoutManagerViewModel vm, string name)
        {
            // First throws if no row has that original name, which fails the test.
            var row = vm.Layouts.First(l => l.OriginalName == name);
            // Passes this row alone as the selection, so the command run next acts on just this
            // row.
            vm.UpdateSelectedItems(new[] { row });
            return row;
        }

        private static Database ReadDrawing(string path)
        {
            // Builds an empty database with no default drawing and no document, so ReadDwgFile
            // fills it from the file alone and the drawing in the editor is left untouched.
            var db = new Database(false, true);
            db.ReadDwgFile(path, FileShare.Read, true, string.Empty);
            return db;
        }

        [Fact]
        public void LayoutManagerDeletesThenRenamesThenReordersTheLayouts()
        {
            // Trace: Plan is deleted, Cover becomes Title, Section takes the freed name Plan, and
            // Notes moves up past Detail, giving Model, Title, Plan, Notes, Detail.
            var doc = DrawingWith("Cover", "Plan", "Section", "Detail", "Notes");
            var window = Show(LayoutWindowCoordinator.OpenBulkLayoutManager, doc);
            var vm = (BulkLayoutManagerViewModel)window.DataContext;
            bool closed = false;
            // The flag is read at the end of the test to show that closing the other drawing
            // removed this window.
            window.Closed += (_, _) => closed = true;

            Select(vm, "Plan");
            vm.MarkForDeletionCommand.Execute(null);
            Select(vm, "Cover").NewName = "Title";
            // Takes the name of the layout deleted above: only valid because deletes run first.
            Select(vm, "Section").NewName = "Plan";
            Select(vm, "Notes");
            // Notes is the last row, so moving it up one place puts it before Detail.
            vm.MoveUpCommand.Execute(null);
            // This holds only if the preview does not count the row marked for deletion as a clash
            // with the new name Plan.
            Assert.True(vm.ApplyChangesCommand.CanExecute(null));
            // Executed inside Run, so whatever it prints goes into the capture and not onto the
            // test console.
            PluginHost.Run("", () => vm.ApplyChangesCommand.Execute(null));

            Assert.Equal(new[] { "Model", "Title", "Plan", "Notes", "Detail" }, doc.Database.Layouts());
            // After Apply the rows carry the applied names as their original names, and the
            // deleted row is gone.
            Assert.Equal(new[] { "Title", "Plan", "Notes", "Detail" }, vm.Layouts.Select(l => l.OriginalName));
            // The tabs are renumbered from 1 with no gap where the deleted layout was.
            Assert.Equal(new[] { 1, 2, 3, 4 }, vm.Layouts.Select(l => l.CurrentTabOrder));
            Assert.True(vm.IsStatusSuccess, vm.StatusMessage);

            // Another drawing made active: Reload reads that one; closing it tears the window down.
            var other = DrawingWith("Other");
            // Reload reads the active drawing, now the other one, and not the drawing the window
            // was opened on.
            vm.ReloadCommand.Execute(null);
            Assert.Equal(new[] { "Other" }, vm.Layouts.Select(l => l.OriginalName));
            AcApp.DocumentManager.Close(other);
            Assert.True(closed);
        }

        /// <summary>
        /// Cases: a name taken by the other row, two refused characters (a control character is
        /// reported by its hex code), and a name of only whitespace, which counts as empty.
        /// </summary>
        [Theory]
        [InlineData("Section", "Duplicate layout name in preview")]
        [InlineData("A*B", "Illegal character '*'")]
        [InlineData("A\tB", "Illegal character '\\x09'")]
        [InlineData(" ", "Layout name cannot be empty.")]
        public void PreviewRefusesClashingOrInvalidNames(string newName, string error)
        {
            // Validation runs in the view model alone, so rows carrying ObjectId.Null are enough.
            var vm = new BulkLayoutManagerViewModel(new[]
            {
                new LayoutRenameItem(ObjectId.Null, "Plan", 1), new LayoutRenameItem(ObjectId.Null, "Section", 2),
            });

            vm.Layouts[0].NewName = newName;

            // Contains rather than Equal, so the message may carry text beyond the expected part.
            Assert.Contains(error, vm.Layouts[0].ErrorMessage);
            // A single invalid row is enough to disable Apply.
            Assert.False(vm.ApplyChangesCommand.CanExecute(null));
        }

        /// <summary>
        /// Both cases pass the preview check, since CanExecute is true, but fail when applied to
        /// the drawing: a swap of two existing names, and a name containing a comma.
        /// </summary>
        [Theory]
        [InlineData("Plan=Section", "Section=Plan")]
        [InlineData("Plan=Plan,1")]
        public void ApplyReportsANameTheDrawingRefusesAndRenamesNothing(params string[] renames)
        {
            var doc = DrawingWith("Plan", "Section", "Detail");
            var vm = OpenManager(doc);
            // Each entry is "old=new" and is split at '='.
            foreach (var pair in renames.Select(r => r.Split('=')))
                vm.Layouts.First(l => l.OriginalName == pair[0]).NewName = pair[1];
            Assert.True(vm.ApplyChangesCommand.CanExecute(null));

            string output = PluginHost.Run("", () => vm.ApplyChangesCommand.Execute(null));

            Assert.Contains("Apply failed (AutoCAD)", output);
            Assert.True(vm.IsStatusError);
            // Nothing is renamed, not even a change that could have come before the one that
            // failed.
            Assert.Equal(new[] { "Model", "Plan", "Section", "Detail" }, doc.Database.Layouts());
        }

        [Fact]
        public void SortOrdersNamesNaturallyThenReversesAndRenumbersTheTabs()
        {
            // The mix of case, a zero-padded number, a two-digit number and a letter tests natural
            // order.
            var names = new[] { "Sheet-10", "Sheet-A", "Sheet-02", "sheet-1", "Sheet-2", "Sheet-1" };
            var vm = new BulkLayoutManagerViewModel(names.Select((n, i) => new LayoutRenameItem(ObjectId.Null, n, i + 1)));
            // Numbers compare by value, so 1 < 2 < 10; "02" sorts after "2"; Sheet-A comes last.
            // Sheet-1 sorts ahead of sheet-1 even though it comes later in the input.
            var ascending = new[] { "Sheet-1", "sheet-1", "Sheet-2", "Sheet-02", "Sheet-10", "Sheet-A" };

            vm.SortByOriginalNameCommand.Execute(null);
            Assert.Equal(ascending, vm.Layouts.Select(l => l.OriginalName));
            // Sorting also renumbers the new tab order from 1 in the sorted sequence.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, vm.Layouts.Select(l => l.NewTabOrder));

            // Running the same command a second time reverses the order.
            vm.SortByOriginalNameCommand.Execute(null);
            Assert.Equal(ascending.AsEnumerable().Reverse(), vm.Layouts.Select(l => l.OriginalName));
        }

        [Fact]
        public void ExportWritesEachTickedLayoutAloneToItsOwnFileAndKeepsTheDrawing()
        {
            var doc = DrawingWith("Plan", "Section", "Detail", "Notes");
            // A unique folder for each run, so that nothing written by an earlier run can be
            // counted.
            string dir = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "out"));
            // Saved first, because exporting an unsaved drawing stops before writing anything.
            doc.Database.SaveAs(Path.Combine(dir, "job.dwg"), DwgVersion.Current);
            var window = Show(LayoutWindowCoordinator.OpenBatchExporter, doc);
            var vm = (ExportLayoutViewModel)window.DataContext;
            bool closed = false;
            window.Closed += (_, _) => closed = true;

            // Every layout starts ticked; clearing Notes leaves three to export.
            vm.Layouts.First(l => l.OriginalLayoutName == "Notes").IsSelected = false;
            vm.PrefixText = "A-";
            vm.OutputDirectory = Path.Combine(dir, "out");
            string output = PluginHost.Run("", () => vm.ExportCommand.Execute(null));

            Assert.Contains("3 layout(s) written", output);
            // Exactly three files, so the unticked layout produced nothing.
            Assert.Equal(3, Directory.GetFiles(vm.OutputDirectory).Length);
            // Each file is named prefix plus layout name plus ".dwg" and holds Model and only that
            // layout.
            foreach (var layout in new[] { "Plan", "Section", "Detail" })
                Assert.Equal(new[] { "Model", layout }, ReadDrawing(Path.Combine(vm.OutputDirectory, "A-" + layout + ".dwg")).Layouts());
            // The source drawing still has all four layouts after the export.
            Assert.Equal(new[] { "Model", "Plan", "Section", "Detail", "Notes" }, doc.Database.Layouts());

            // A second export from the same window, after an edit: the drawing's own file gets the
            // edit, and the first export's files keep only their one layout.
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Adds text to model space in a committed transaction, which leaves a change that
                // has not yet been saved to job.dwg.
                var model = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                model.AppendEntity(new DBText { TextString = "edit between exports" });
                tr.Commit();
            }
            // Only Notes is ticked, so this export writes only A-Notes.dwg.
            foreach (var item in vm.Layouts) item.IsSelected = item.OriginalLayoutName == "Notes";
            PluginHost.Run("", () => vm.ExportCommand.Execute(null));
            // The open drawing still points at its own file and not at an export.
            Assert.Equal(Path.Combine(dir, "job.dwg"), doc.Database.Filename);
            // The file is read as plain text, and the check relies on the text string appearing in
            // it unchanged.
            Assert.Contains("edit between exports", File.ReadAllText(Path.Combine(dir, "job.dwg")));
            // The first export's files are untouched by the second export and by the edit.
            foreach (var layout in new[] { "Plan", "Section", "Detail" })
                Assert.Equal(new[] { "Model", layout }, ReadDrawing(Path.Combine(vm.OutputDirectory, "A-" + layout + ".dwg")).Layouts());
            // The scratch folder is removed here, because the reload step below writes no files.
            Directory.Delete(dir, true);

            // Another drawing made active: the command run again reloads the open window for it;
            // closing that drawing tears the window down.
            var other = DrawingWith("Other");
            // Runs the open command itself: the coordinator keeps the existing window and prints
            // that it is already open.
            output = PluginHost.Run("", () => LayoutWindowCoordinator.OpenBatchExporter(other, other.Editor));
            Assert.Contains("Batch Layout Exporter is already open", output);
            // The same view model instance now lists Other, so the window was refreshed and not
            // replaced.
            Assert.Equal(new[] { "Other" }, vm.Layouts.Select(l => l.OriginalLayoutName));
            AcApp.DocumentManager.Close(other);
            Assert.True(closed);
        }

        /// <summary>
        /// Traces: "Sheet" replaced by "DWG" gives DWG-1; prefix P-, suffix _x and a suffix number
        /// starting at 8 and stepping 2 give _x08, _x10, _x12; with ticks 101 only ticked rows are
        /// numbered, 1 then 2, and the unticked row keeps its name; "$0" is inserted literally,
        /// giving Sheet$01.
        /// </summary>
        [Theory]
        [InlineData("Sheet", "DWG", "", "", NumberingPosition.None, 1, 1, "111", "DWG-1|DWG-2|DWG-3")]
        [InlineData("", "", "P-", "_x", NumberingPosition.Suffix, 8, 2, "111", "P-Sheet-1_x08|P-Sheet-2_x10|P-Sheet-3_x12")]
        [InlineData("", "", "", "", NumberingPosition.Prefix, 1, 1, "101", "1Sheet-1|Sheet-2|2Sheet-3")]
        [InlineData("-", "$0", "", "", NumberingPosition.None, 1, 1, "111", "Sheet$01|Sheet$02|Sheet$03")]
        public void ExportFileNamesFollowTheNamingRulesForTickedLayouts(string search, string replace, string prefix, string suffix,
            NumberingPosition numbering, int start, int step, string ticked, string expected)
        {
            var vm = new ExportLayoutViewModel(new[] { "Sheet-1", "Sheet-2", "Sheet-3" }.Select(n => new ExportLayoutItem(ObjectId.Null, n)));
            // One character per layout, where '1' means ticked.
            for (int i = 0; i < 3; i++) vm.Layouts[i].IsSelected = ticked[i] == '1';

            vm.StartNumber = start;
            vm.Increment = step;
            vm.SearchText = search;
            vm.ReplaceText = replace;
            vm.PrefixText = prefix;
            vm.SuffixText = suffix;
            vm.NumberingPosition = numbering;

            Assert.Equal(expected, string.Join("|", vm.Layouts.Select(l => l.ExportFileName)));
        }

        /// <summary>
        /// Cases: the other row's name, a character refused in file names, and an empty name.
        /// </summary>
        [Theory]
        [InlineData("Sheet-2", "Duplicate export file name.")]
        [InlineData("A:B", "Illegal character ':'")]
        [InlineData("", "Export file name cannot be empty.")]
        public void ExportRefusesInvalidFileNames(string fileName, string error)
        {
            var vm = new ExportLayoutViewModel(new[] { "Sheet-1", "Sheet-2" }.Select(n => new ExportLayoutItem(ObjectId.Null, n)));
            // With a valid output directory Export is enabled, so the only thing that can disable
            // it afterwards is the bad name.
            vm.OutputDirectory = Path.GetTempPath();
            Assert.True(vm.ExportCommand.CanExecute(null));

            vm.Layouts[0].ExportFileName = fileName;

            // StartsWith, so text may follow the expected part of the message.
            Assert.StartsWith(error, vm.Layouts[0].ErrorMessage);
            Assert.False(vm.ExportCommand.CanExecute(null));
        }

        [Fact]
        public void ExportOfAnUnsavedDrawingStopsBeforeWritingAnything()
        {
            // The drawing is never saved, so it has no file on disk.
            var doc = DrawingWith("Plan", "Section");
            string dir = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var vm = (ExportLayoutViewModel)Show(LayoutWindowCoordinator.OpenBatchExporter, doc).DataContext;
            vm.OutputDirectory = dir;

            string output = PluginHost.Run("", () => vm.ExportCommand.Execute(null));

            Assert.Contains("drawing has not been saved", output);
            // Nothing is written into the output folder.
            Assert.Empty(Directory.GetFiles(dir));
            // The drawing's layouts are unchanged.
            Assert.Equal(new[] { "Model", "Plan", "Section" }, doc.Database.Layouts());
            Directory.Delete(dir, true);
        }
    }
}
