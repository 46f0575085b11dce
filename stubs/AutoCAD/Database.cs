// Stand-in for the CAD host's drawing database (not the real product): an in-memory object store
// with handles, ObjectIds, transactions, symbol tables, dictionaries, layouts and a plain text
// file format of its own (DrawingFile.cs) in place of DWG.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using AcRx = Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public enum DxfCode { Start = 0, Text = 1, ExtendedDataAsciiString = 1000 }

    public enum DwgVersion { Current = 0, AC1032 = 33 }

    public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2, MangleName = 3 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        private readonly Database _db;
        private readonly long _handle;

        internal ObjectId(Database db, long handle) { _db = db; _handle = handle; }

        public static ObjectId Null => default;
        public bool IsNull => _db == null;
        public bool IsValid => !IsNull && _db.Lookup(_handle) != null;
        public bool IsErased => IsNull || _db.Lookup(_handle) == null || _db.Lookup(_handle).IsErased;
        public Handle Handle => new Handle(_handle);
        public Database Database => _db;
        internal DBObject Object => _db?.Lookup(_handle);


        public bool Equals(ObjectId other) => ReferenceEquals(_db, other._db) && _handle == other._handle;
        public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => _handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => IsNull ? "(0)" : "(" + _handle + ")";
    }

    public class ObjectIdCollection : IEnumerable
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { _ids.AddRange(ids); }
        public int Count => _ids.Count;
        public ObjectId this[int index] => _ids[index];
        public int Add(ObjectId id) { _ids.Add(id); return _ids.Count - 1; }
        public bool Contains(ObjectId id) => _ids.Contains(id);
        internal void RemoveAll(Predicate<ObjectId> match) => _ids.RemoveAll(match);
        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 1;

        public Database() : this(true, false) { }

        /// <summary>
        /// noDocument is ignored in this stub.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (buildDefaultDrawing) BuildDefaultDrawing();
        }

        public TransactionManager TransactionManager { get; }
        public string Filename { get; private set; } = string.Empty;
        public object SecurityParameters => null;
        public ObjectId BlockTableId { get; internal set; }
        public ObjectId LayerTableId { get; internal set; }
        public ObjectId TextStyleTableId { get; internal set; }
        public ObjectId LinetypeTableId { get; internal set; }
        public ObjectId NamedObjectsDictionaryId { get; internal set; }
        public ObjectId LayoutDictionaryId { get; internal set; }
        public ObjectContextManager ObjectContextManager { get; } = new ObjectContextManager();
        /// <summary>The layout shown in the drawing window (the host's CTAB).</summary>
        internal ObjectId CurrentLayoutId { get; set; }
        internal bool IsDisposed { get; private set; }

        internal DBObject Lookup(long handle) => _objects.TryGetValue(handle, out var o) ? o : null;
        internal IEnumerable<DBObject> AllObjects => _objects.Values.ToList();

        internal ObjectId Register(DBObject obj, long handle = 0)
        {
            if (!obj.ObjectId.IsNull) return obj.ObjectId;
            if (handle == 0) handle = _nextHandle++;
            else _nextHandle = Math.Max(_nextHandle, handle + 1);
            _objects[handle] = obj;
            obj.Attach(new ObjectId(this, handle));
            return obj.ObjectId;
        }

        internal void Unregister(DBObject obj)
        {
            _objects.Remove(obj.Handle.Value);
            obj.Detach();
        }

        private void BuildDefaultDrawing()
        {
            var bt = new BlockTable();
            BlockTableId = Register(bt);
            LayerTableId = Register(new LayerTable());
            TextStyleTableId = Register(new TextStyleTable());
            LinetypeTableId = Register(new LinetypeTable());
            var nod = new DBDictionary();
            NamedObjectsDictionaryId = Register(nod);
            var layouts = new DBDictionary();
            LayoutDictionaryId = Register(layouts);
            nod.Put("ACAD_LAYOUT", layouts);

            ((LayerTable)BlockTableId.Database.Lookup(LayerTableId.Handle.Value)).Add(new LayerTableRecord { Name = "0" });
            var styles = (TextStyleTable)Lookup(TextStyleTableId.Handle.Value);
            styles.Add(new TextStyleTableRecord { Name = "Standard" });
            var linetypes = (LinetypeTable)Lookup(LinetypeTableId.Handle.Value);
            foreach (var name in new[] { "ByBlock", "ByLayer", "Continuous" })
                linetypes.Add(new LinetypeTableRecord { Name = name });

            var model = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            bt.Add(model);
            var paper = new BlockTableRecord { Name = BlockTableRecord.PaperSpace };
            bt.Add(paper);
            var modelLayout = new Layout { LayoutName = "Model", TabOrder = 0, ModelType = true };
            AddLayout(modelLayout, model);
            CurrentLayoutId = modelLayout.ObjectId;
            AddLayout(new Layout { LayoutName = "Layout1", TabOrder = 1 }, paper);
        }

        internal void AddLayout(Layout layout, BlockTableRecord btr)
        {
            var dict = (DBDictionary)Lookup(LayoutDictionaryId.Handle.Value);
            dict.Put(layout.LayoutName, layout);
            layout.BlockTableRecordId = btr.ObjectId;
            btr.LayoutId = layout.ObjectId;
        }

        internal BlockTable BlockTable => (BlockTable)Lookup(BlockTableId.Handle.Value);
        internal DBDictionary LayoutDictionary => (DBDictionary)Lookup(LayoutDictionaryId.Handle.Value);

        internal IEnumerable<Layout> Layouts =>
            LayoutDictionary.Entries.Select(e => e.Value.Object).OfType<Layout>().Where(l => !l.IsErased);

        /// <summary>
        /// share, allowCPConversion and password are ignored in this stub, and the file is read in
        /// this stub's own text format rather than as DWG, so a real drawing file cannot be opened
        /// here.
        /// </summary>
        public void ReadDwgFile(string fileName, FileShare share, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName))
                throw new AcRx.Exception(AcRx.ErrorStatus.FileNotFound, "File not found: " + fileName);
            DrawingFile.Read(this, File.ReadAllLines(fileName));
            Filename = fileName;
        }

        /// <summary>
        /// bBakAndRename, version and security are ignored in this stub, which writes its own text
        /// format instead of DWG.
        /// </summary>
        public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, object security)
        {
            File.WriteAllLines(fileName, DrawingFile.Write(this));
            Filename = fileName;
        }

        public void SaveAs(string fileName, DwgVersion version) => SaveAs(fileName, false, version, null);

        /// <summary>Leaves in ids only the objects that no live object of the drawing points at.</summary>
        public void Purge(ObjectIdCollection ids)
        {
            var used = new HashSet<ObjectId>(DrawingFile.Pointers(this));
            ids.RemoveAll(used.Contains);
        }

        /// <summary>
        /// Copies the objects and everything they own or point at into the database that owns
        /// ownerId. Named table records that the target already holds are mapped, not copied.
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection ids, ObjectId ownerId, IdMapping mapping,
            DuplicateRecordCloning cloning, bool deferTranslation)
        {
            // deferTranslation is ignored in this stub.
            DrawingFile.Clone(this, ids.Cast<ObjectId>().ToList(), ownerId, mapping, cloning);
        }

        /// <summary>
        /// Only sets a flag in this stub; AutoCAD releases the database itself on Dispose.
        /// </summary>
        public void Dispose() { IsDisposed = true; }
    }

    public sealed class TransactionManager
    {
        private readonly Database _db;
        private readonly List<Transaction> _open = new List<Transaction>();

        internal TransactionManager(Database db) { _db = db; }

        public Transaction TopTransaction => _open.Count == 0 ? null : _open[_open.Count - 1];

        public Transaction StartTransaction()
        {
            var tr = new Transaction(_db, this);
            _open.Add(tr);
            return tr;
        }

        internal void End(Transaction tr) { _open.Remove(tr); }

        /// <summary>
        /// Both graphics flush calls do nothing in this stub, whereas AutoCAD uses them to control
        /// and queue the redraw of changed entities.
        /// </summary>
        public void EnableGraphicsFlush(bool doEnable) { }

        public void QueueForGraphicsFlush() { }

        public DBObject GetObject(ObjectId id, OpenMode mode) =>
            (TopTransaction ?? throw new AcRx.Exception(AcRx.ErrorStatus.NotApplicable, "No transaction is open.")).GetObject(id, mode);
    }

    /// <summary>
    /// Objects are edited in place. Aborting (disposing without Commit) removes the objects that
    /// were added through this transaction again and takes back the erasing of objects opened for
    /// write through it; a nested transaction's commit hands those on to the one around it. As on
    /// the host, what the layout manager deletes is not taken back.
    /// </summary>
    public sealed class Transaction : IDisposable
    {
        private readonly Database _db;
        private readonly TransactionManager _manager;
        private readonly List<DBObject> _added = new List<DBObject>();
        private readonly List<Action> _undo = new List<Action>();
        private bool _done;

        internal Transaction(Database db, TransactionManager manager) { _db = db; _manager = manager; }

        public TransactionManager TransactionManager => _manager;

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);

        /// <summary>
        /// forceOpenOnLockedLayer is ignored and layer locks are not checked in this stub, whereas
        /// AutoCAD refuses to open an entity on a locked layer for write unless that flag is set.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (_done) throw new AcRx.Exception(AcRx.ErrorStatus.NotApplicable, "The transaction has ended.");
            if (id.IsNull) throw new AcRx.Exception(AcRx.ErrorStatus.NullObjectId, "eNullObjectId");
            var obj = id.Object;
            if (obj == null || (obj.IsErased && !openErased)) throw new AcRx.Exception(AcRx.ErrorStatus.WasErased, "eWasErased");
            obj.IsWriteEnabled = mode == OpenMode.ForWrite;
            if (mode == OpenMode.ForWrite)
            {
                bool erased = obj.IsErased;
                // Only the erased flag is recorded for undo, so after Abort any other property
                // changed on the object stays changed in this stub, whereas AutoCAD rolls back
                // every change made through an aborted transaction.
                _undo.Add(() => obj.IsErased = erased);
            }
            return obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && !_added.Contains(obj)) _added.Add(obj);
        }

        public void Commit()
        {
            _added.Clear();
            _done = true;
            _manager.End(this);
            _manager.TopTransaction?._undo.AddRange(_undo);
        }

        public void Abort()
        {
            if (_done) return;
            for (int i = _undo.Count - 1; i >= 0; i--)
                _undo[i]();
            for (int i = _added.Count - 1; i >= 0; i--)
                _added[i].RemoveForAbort();
            _added.Clear();
            _done = true;
            _manager.End(this);
        }

        public void Dispose() => Abort();
    }

    public sealed class IdPair
    {
        internal IdPair(ObjectId key, ObjectId value, bool isCloned) { Key = key; Value = value; IsCloned = isCloned; }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
    }

    public sealed class IdMapping : IEnumerable, IDisposable
    {
        private readonly Dictionary<ObjectId, IdPair> _pairs = new Dictionary<ObjectId, IdPair>();
        public IdPair this[ObjectId key] => _pairs.TryGetValue(key, out var p) ? p : throw new AcRx.Exception(AcRx.ErrorStatus.KeyNotFound, "eKeyNotFound");
        public bool Contains(ObjectId key) => _pairs.ContainsKey(key);
        public void Add(IdPair pair) { _pairs[pair.Key] = pair; }
        internal bool TryGet(ObjectId key, out ObjectId value)
        {
            value = _pairs.TryGetValue(key, out var p) ? p.Value : ObjectId.Null;
            return _pairs.ContainsKey(key);
        }
        public IEnumerator<IdPair> GetEnumerator() => _pairs.Values.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.BlockTable.Get(BlockTableRecord.ModelSpace);
    }

    public sealed class LayoutManager
    {
        private LayoutManager() { }

        /// <summary>The layout manager of the active document's drawing.</summary>
        public static LayoutManager Current { get; } = new LayoutManager();

        private static Database Db => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database
            ?? throw new AcRx.Exception(AcRx.ErrorStatus.NotApplicable, "No active document.");

        public string CurrentLayout
        {
            get => ((Layout)Db.CurrentLayoutId.Object)?.LayoutName;
            set
            {
                var id = GetLayoutId(value);
                if (id.IsNull) throw new AcRx.Exception(AcRx.ErrorStatus.InvalidLayout, "eInvalidLayout: " + value);
                var db = Db;
                db.CurrentLayoutId = id;
                ((Layout)id.Object).EnsureOverallViewport();
                Autodesk.AutoCAD.ApplicationServices.Core.Application.RaiseSystemVariableChanged("CTAB");
            }
        }

        public ObjectId GetLayoutId(string name)
        {
            var layout = Db.Layouts.FirstOrDefault(l => string.Equals(l.LayoutName, name, StringComparison.OrdinalIgnoreCase));
            return layout?.ObjectId ?? ObjectId.Null;
        }

        public bool LayoutExists(string name) => !GetLayoutId(name).IsNull;

        public ObjectId CreateLayout(string name)
        {
            var db = Db;
            CheckNewName(name);
            var btr = new BlockTableRecord { Name = "*Paper_Space" + db.Layouts.Count() };
            db.BlockTable.Add(btr);
            var layout = new Layout { LayoutName = name, TabOrder = db.Layouts.Max(l => l.TabOrder) + 1 };
            db.Register(layout);
            db.AddLayout(layout, btr);
            return layout.ObjectId;
        }

        /// <summary>Copies a layout and its paper space contents under a new name at a one-based tab position.</summary>
        public void CloneLayout(string layoutName, string newName, int newTabOrder)
        {
            var db = Db;
            var layout = (Layout)GetLayoutId(layoutName).Object
                ?? throw new AcRx.Exception(AcRx.ErrorStatus.InvalidLayout, "eInvalidLayout: " + layoutName);
            CheckNewName(newName);
            var sourceBtr = (BlockTableRecord)layout.BlockTableRecordId.Object;
            var newId = CreateLayout(newName);
            var copy = (Layout)newId.Object;
            copy.CopyPlotSettingsFrom(layout);
            var btr = (BlockTableRecord)copy.BlockTableRecordId.Object;
            foreach (ObjectId id in sourceBtr)
            {
                var clone = DrawingFile.Copy((DBObject)id.Object, db);
                btr.AppendEntity((Entity)clone);
            }
            foreach (var other in db.Layouts.Where(l => !l.ModelType && l != copy && l.TabOrder >= newTabOrder))
                other.TabOrder++;
            copy.TabOrder = Math.Max(1, newTabOrder);
            Compact(db);
        }

        public void DeleteLayout(string name)
        {
            var db = Db;
            var id = GetLayoutId(name);
            if (id.IsNull) throw new AcRx.Exception(AcRx.ErrorStatus.InvalidLayout, "eInvalidLayout: " + name);
            var layout = (Layout)id.Object;
            if (layout.ModelType) throw new AcRx.Exception(AcRx.ErrorStatus.NotApplicable, "The Model layout cannot be deleted.");
            if (db.Layouts.Count(l => !l.ModelType) == 1)
                throw new AcRx.Exception(AcRx.ErrorStatus.NotApplicable, "The last paper space layout cannot be deleted.");
            if (db.CurrentLayoutId == id)
                db.CurrentLayoutId = db.Layouts.Where(l => !l.ModelType && l != layout).OrderBy(l => l.TabOrder).First().ObjectId;
            layout.Erase();
            Compact(db);
        }

        /// <summary>
        /// newName is not checked in this stub, unlike in CreateLayout and CloneLayout, so an
        /// invalid or already used name is accepted; AutoCAD rejects a name that another layout
        /// already has.
        /// </summary>
        public void RenameLayout(string oldName, string newName)
        {
            var id = GetLayoutId(oldName);
            if (id.IsNull) throw new AcRx.Exception(AcRx.ErrorStatus.InvalidLayout, "eInvalidLayout: " + oldName);
            ((Layout)id.Object).LayoutName = newName;
        }

        private void CheckNewName(string name)
        {
            Layout.CheckName(name);
            if (LayoutExists(name)) throw new AcRx.Exception(AcRx.ErrorStatus.DuplicateRecordName, "eDuplicateRecordName: " + name);
        }

        /// <summary>Keeps paper space tab orders contiguous from one.</summary>
        private static void Compact(Database db)
        {
            int order = 1;
            foreach (var l in db.Layouts.Where(l => !l.ModelType).OrderBy(l => l.TabOrder).ToList())
                l.TabOrderRaw = order++;
        }
    }

    public sealed class ObjectContextManager
    {
        private readonly ObjectContextCollection _scales = new ObjectContextCollection();

        /// <summary>
        /// The annotation scale list is fixed here and is the same twelve entries for every
        /// database, while AutoCAD keeps the list in each drawing.
        /// </summary>
        internal ObjectContextManager()
        {
            foreach (var (name, paper, drawing) in new[]
            {
                ("1:1", 1.0, 1.0), ("1:2", 1.0, 2.0), ("1:5", 1.0, 5.0), ("1:10", 1.0, 10.0), ("1:20", 1.0, 20.0),
                ("1:50", 1.0, 50.0), ("1:100", 1.0, 100.0), ("1:200", 1.0, 200.0), ("1:500", 1.0, 500.0),
                ("1:1000", 1.0, 1000.0), ("2:1", 2.0, 1.0), ("10:1", 10.0, 1.0)
            })
                _scales.Add(new AnnotationScale { Name = name, PaperUnits = paper, DrawingUnits = drawing });
        }

        public ObjectContextCollection GetContextCollection(string name) =>
            string.Equals(name, "ACDB_ANNOTATIONSCALES", StringComparison.OrdinalIgnoreCase) ? _scales : null;
    }

    public class ObjectContext
    {
        public string Name { get; set; }
    }

    public sealed class AnnotationScale : ObjectContext
    {
        public double PaperUnits { get; set; }
        public double DrawingUnits { get; set; }
        public double Scale => PaperUnits / DrawingUnits;
    }

    public sealed class ObjectContextCollection : IEnumerable
    {
        private readonly List<ObjectContext> _items = new List<ObjectContext>();
        public void Add(ObjectContext context) => _items.Add(context);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
