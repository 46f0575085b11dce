// Stand-in for the CAD host's command line (not the real product): prompts print their message
// and take the next line of the host's input as the answer. Messages go to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public class PromptOptions
    {
        public PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public bool AllowNone { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public sealed class Keyword
    {
        internal Keyword(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public sealed class KeywordCollection : IEnumerable<Keyword>
    {
        private readonly List<Keyword> _items = new List<Keyword>();
        public string Default { get; set; }
        public int Count => _items.Count;
        public void Add(string globalName) => _items.Add(new Keyword(globalName));

        /// <summary>The keyword that the input names, whole or by a unique start, ignoring case.</summary>
        internal string Match(string input)
        {
            var exact = _items.FirstOrDefault(k => string.Equals(k.GlobalName, input, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact.GlobalName;
            var starts = _items.Where(k => k.GlobalName.StartsWith(input, StringComparison.OrdinalIgnoreCase)).ToList();
            return starts.Count == 1 ? starts[0].GlobalName : null;
        }

        public IEnumerator<Keyword> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
    }

    public sealed class PromptIntegerOptions : PromptOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public int DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
        public int LowerLimit { get; set; } = int.MinValue;
    }

    public sealed class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public bool AllowDuplicates { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public event SelectionTextInputEventHandler KeywordInput;
        internal void RaiseKeyword(string keyword) => KeywordInput?.Invoke(this, new SelectionTextInputEventArgs(keyword));
    }

    public delegate void SelectionTextInputEventHandler(object sender, SelectionTextInputEventArgs e);

    public sealed class SelectionTextInputEventArgs : EventArgs
    {
        internal SelectionTextInputEventArgs(string input) { Input = input; }
        public string Input { get; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string text) { Status = status; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) : base(status, null) { Value = value; }
        public Point3d Value { get; }
    }

    public sealed class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, int value) : base(status, null) { Value = value; }
        public int Value { get; }
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public sealed class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public sealed class SelectionSet : IEnumerable<SelectedObject>
    {
        private readonly List<ObjectId> _ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { _ids = ids.ToList(); }
        public int Count => _ids.Count;
        public SelectedObject this[int index] => new SelectedObject(_ids[index]);
        public ObjectId[] GetObjectIds() => _ids.ToArray();
        public IEnumerator<SelectedObject> GetEnumerator() => _ids.Select(id => new SelectedObject(id)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Keeps entities whose type name (DxfCode.Start) matches one of the filter's names.</summary>
    public sealed class SelectionFilter
    {
        private readonly TypedValue[] _values;
        public SelectionFilter(TypedValue[] values) { _values = values; }

        internal bool Accepts(DBObject obj)
        {
            var names = _values.Where(v => v.TypeCode == (int)DxfCode.Start).SelectMany(v => ((string)v.Value).Split(',')).ToList();
            return names.Count == 0 || names.Any(n => string.Equals(n.Trim(), obj.DxfName, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class Editor
    {
        private readonly Document _document;
        private ObjectId[] _implied = new ObjectId[0];

        internal Editor(Document document) { _document = document; }

        /// <summary>Where prompts read their answers: one line each; the end of input cancels.</summary>
        public static TextReader Input { get; set; } = TextReader.Null;

        public Document Document => _document;

        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public void WriteMessage(string message, params object[] parameter) =>
            Console.Out.Write(parameter.Length == 0 ? message : string.Format(CultureInfo.InvariantCulture, message, parameter));

        private static string Ask(string message)
        {
            Console.Out.Write(message + ": ");
            var line = Input.ReadLine();
            Console.Out.WriteLine(line ?? "*Cancel*");
            return line;
        }

        private static string Decorate(PromptOptions options)
        {
            var message = options.Message ?? string.Empty;
            if (options.Keywords.Count > 0 && !message.Contains("["))
                message += " [" + string.Join("/", options.Keywords.Select(k => k.GlobalName)) + "]";
            if (!string.IsNullOrEmpty(options.Keywords.Default)) message += " <" + options.Keywords.Default + ">";
            return message;
        }

        /// <summary>Answers: "x,y" or "x,y,z"; an empty line gives None.</summary>
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                var line = Ask(Decorate(options));
                if (line == null) return new PromptPointResult(PromptStatus.Cancel, default);
                if (line.Trim().Length == 0)
                {
                    if (options.AllowNone) return new PromptPointResult(PromptStatus.None, default);
                    continue;
                }
                var parts = line.Split(',').Select(p => double.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (double?)d : null).ToList();
                if ((parts.Count == 2 || parts.Count == 3) && parts.All(p => p.HasValue))
                    return new PromptPointResult(PromptStatus.OK, new Point3d(parts[0].Value, parts[1].Value, parts.Count == 3 ? parts[2].Value : 0));
                WriteMessageLine("Invalid point.");
            }
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                var message = options.Message + (options.UseDefaultValue ? " <" + options.DefaultValue + ">" : string.Empty);
                var line = Ask(message);
                if (line == null) return new PromptIntegerResult(PromptStatus.Cancel, 0);
                if (line.Trim().Length == 0)
                {
                    if (options.UseDefaultValue) return new PromptIntegerResult(PromptStatus.OK, options.DefaultValue);
                    if (options.AllowNone) return new PromptIntegerResult(PromptStatus.None, 0);
                    continue;
                }
                if (!int.TryParse(line.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) { WriteMessageLine("Requires an integer value."); continue; }
                if (value < 0 && !options.AllowNegative) { WriteMessageLine("Value must be positive."); continue; }
                if (value == 0 && !options.AllowZero) { WriteMessageLine("Value must not be zero."); continue; }
                if (value < options.LowerLimit) { WriteMessageLine("Value out of range."); continue; }
                return new PromptIntegerResult(PromptStatus.OK, value);
            }
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                var line = Ask(Decorate(options));
                if (line == null) return new PromptResult(PromptStatus.Cancel, null);
                if (line.Trim().Length == 0)
                {
                    if (!string.IsNullOrEmpty(options.Keywords.Default)) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                    if (options.AllowNone) return new PromptResult(PromptStatus.None, string.Empty);
                    continue;
                }
                var keyword = options.Keywords.Match(line.Trim());
                if (keyword != null) return new PromptResult(PromptStatus.OK, keyword);
                WriteMessageLine("Invalid option keyword.");
            }
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);

        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);

        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        /// <summary>
        /// Answers: entity handles (hex) separated by spaces or commas, or ALL for every entity in
        /// the current space; a keyword raises KeywordInput; an empty line ends an empty selection.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            var line = Ask(options.MessageForAdding ?? "Select objects");
            if (line == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var text = line.Trim();
            if (text.Length == 0) return new PromptSelectionResult(PromptStatus.Error, null);
            var keyword = options.Keywords.Count > 0 ? options.Keywords.Match(text) : null;
            if (keyword != null && !string.Equals(text, "ALL", StringComparison.OrdinalIgnoreCase))
            {
                options.RaiseKeyword(keyword);
                return new PromptSelectionResult(PromptStatus.Keyword, null);
            }
            var db = _document.Database;
            var candidates = new List<ObjectId>();
            if (string.Equals(text, "ALL", StringComparison.OrdinalIgnoreCase))
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var layout = (Layout)tr.GetObject(LayoutManager.Current.GetLayoutId(LayoutManager.Current.CurrentLayout), OpenMode.ForRead);
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead)) candidates.Add(id);
                    tr.Commit();
                }
            }
            else
            {
                foreach (var token in text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!long.TryParse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var handle)) continue;
                    var obj = db.Lookup(handle);
                    if (obj is Entity && !obj.IsErased) candidates.Add(obj.ObjectId);
                }
            }
            var picked = candidates.Where(id => filter == null || filter.Accepts(id.Object));
            if (!options.AllowDuplicates) picked = picked.Distinct();
            var ids = picked.ToList();
            WriteMessageLine(ids.Count + " found");
            return ids.Count == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        /// <summary>The pickfirst selection.</summary>
        public PromptSelectionResult SelectImplied()
        {
            var ids = _implied.Where(id => !id.IsErased).ToList();
            return ids.Count == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public void SetImpliedSelection(ObjectId[] ids)
        {
            _implied = ids ?? new ObjectId[0];
            _document.RaiseImpliedSelectionChanged();
        }

        /// <summary>
        /// Does nothing in this stub, whereas AutoCAD's Editor.Regen regenerates the drawing
        /// display.
        /// </summary>
        public void Regen() { }

        /// <summary>
        /// Does nothing in this stub, whereas AutoCAD's Editor.UpdateScreen refreshes the screen.
        /// </summary>
        public void UpdateScreen() { }

        private static void WriteMessageLine(string text) => Console.Out.WriteLine(text);
    }
}
