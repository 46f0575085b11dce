// Stand-in for the CAD host's database objects (not the real product): objects, symbol tables,
// dictionaries, Xrecords and the entities the plug-in draws, all kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using AcRx = Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class RXClass
    {
        internal RXClass(string name) { Name = name; }
        public string Name { get; }
    }

    public abstract class DBObject : IDisposable
    {
        public ObjectId ObjectId { get; private set; }
        public Handle Handle => ObjectId.Handle;
        public Database Database => ObjectId.Database;
        public ObjectId OwnerId { get; internal set; }
        public bool IsErased { get; internal set; }
        public bool IsWriteEnabled { get; internal set; } = true;
        /// <summary>
        /// IsDisposed is always false, and Dispose below does nothing; in AutoCAD, disposing a
        /// wrapper closes the object and IsDisposed then returns true.
        /// </summary>
        public bool IsDisposed => false;
        public ObjectId ExtensionDictionary { get; internal set; }

        internal void Attach(ObjectId id) { ObjectId = id; }
        internal void Detach() { ObjectId = ObjectId.Null; }

        /// <summary>The host's class name, as a DXF-style name for selection filters.</summary>
        internal virtual string DxfName => GetType().Name.ToUpperInvariant();

        /// <summary>
        /// The name comes from the .NET type, which gives AcDbDBText for DBText and
        /// AcDbDBDictionary for DBDictionary, where AutoCAD reports AcDbText and AcDbDictionary.
        /// </summary>
        public RXClass GetRXClass() => new RXClass("AcDb" + GetType().Name);

        public void UpgradeOpen() { IsWriteEnabled = true; }

        public void CreateExtensionDictionary()
        {
            if (!ExtensionDictionary.IsNull) return;
            var dict = new DBDictionary();
            Database.Register(dict);
            dict.OwnerId = ObjectId;
            ExtensionDictionary = dict.ObjectId;
        }

        public virtual void Erase() => Erase(true);

        public virtual void Erase(bool erasing)
        {
            if (ObjectId.IsNull) throw new AcRx.Exception(AcRx.ErrorStatus.NotApplicable, "The object is not in a database.");
            IsErased = erasing;
        }

        /// <summary>Objects that this one owns (erased and copied with it).</summary>
        internal virtual IEnumerable<ObjectId> OwnedIds
        {
            get { if (!ExtensionDictionary.IsNull) yield return ExtensionDictionary; }
        }

        internal void RemoveForAbort()
        {
            foreach (var id in OwnedIds.ToList()) id.Object?.RemoveForAbort();
            if (OwnerId.Object is SymbolTable table) table.Forget(ObjectId);
            if (OwnerId.Object is BlockTableRecord btr) btr.Forget(ObjectId);
            if (OwnerId.Object is DBDictionary dict) dict.Forget(ObjectId);
            Database?.Unregister(this);
        }

        public void Dispose() { }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        private string _name = string.Empty;

        internal void SetNameRaw(string name) { _name = name; }

        public string Name
        {
            get => _name;
            set
            {
                if (OwnerId.Object is SymbolTable table) table.Rename(this, value);
                _name = value;
            }
        }
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        private readonly List<ObjectId> _records = new List<ObjectId>();

        public bool Has(string name) => !Get(name).IsNull;

        public ObjectId this[string name] =>
            Get(name) is var id && !id.IsNull ? id : throw new AcRx.Exception(AcRx.ErrorStatus.KeyNotFound, "eKeyNotFound: " + name);

        internal ObjectId Get(string name) =>
            _records.FirstOrDefault(id => !id.IsErased && string.Equals(((SymbolTableRecord)id.Object).Name, name, StringComparison.OrdinalIgnoreCase));

        public ObjectId Add(SymbolTableRecord record)
        {
            if (Has(record.Name)) throw new AcRx.Exception(AcRx.ErrorStatus.DuplicateRecordName, "eDuplicateRecordName: " + record.Name);
            Database.Register(record);
            record.OwnerId = ObjectId;
            _records.Add(record.ObjectId);
            return record.ObjectId;
        }

        internal void Rename(SymbolTableRecord record, string newName)
        {
            var other = Get(newName);
            if (!other.IsNull && other != record.ObjectId)
                throw new AcRx.Exception(AcRx.ErrorStatus.DuplicateRecordName, "eDuplicateRecordName: " + newName);
        }

        internal void Forget(ObjectId id) => _records.Remove(id);
        internal void AddLoaded(ObjectId id) => _records.Add(id);
        internal IEnumerable<ObjectId> Records => _records;
        internal override IEnumerable<ObjectId> OwnedIds => base.OwnedIds.Concat(_records);

        public IEnumerator<ObjectId> GetEnumerator() => _records.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class LinetypeTable : SymbolTable { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsPlottable { get; set; } = true;
    }

    public sealed class LinetypeTableRecord : SymbolTableRecord { }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public GraphicsInterface.FontDescriptor Font { get; set; }
        public string FileName { get; set; } = "txt.shx";
        public double TextSize { get; set; }
    }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private readonly List<ObjectId> _entities = new List<ObjectId>();

        public Point3d Origin { get; set; }
        public bool Explodable { get; set; } = true;
        public ObjectId LayoutId { get; internal set; }
        public bool IsLayout => !LayoutId.IsNull;

        public ObjectId AppendEntity(Entity entity)
        {
            Database.Register(entity);
            entity.OwnerId = ObjectId;
            if (entity.LayerId.IsNull) entity.LayerId = ((LayerTable)Database.LayerTableId.Object).Get("0");
            _entities.Add(entity.ObjectId);
            return entity.ObjectId;
        }

        /// <summary>
        /// Both arguments are ignored; only references pointing straight at this record from a
        /// block table record are found, whereas AutoCAD with directOnly false also finds
        /// references nested in other blocks.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var ids = new ObjectIdCollection();
            foreach (var obj in Database.AllObjects)
                if (obj is BlockReference br && !br.IsErased && br.BlockTableRecord == ObjectId && br.OwnerId.Object is BlockTableRecord)
                    ids.Add(br.ObjectId);
            return ids;
        }

        internal void Forget(ObjectId id) => _entities.Remove(id);
        internal void AddLoaded(ObjectId id) => _entities.Add(id);
        internal IEnumerable<ObjectId> Entities => _entities;
        internal override IEnumerable<ObjectId> OwnedIds => base.OwnedIds.Concat(_entities);

        public IEnumerator<ObjectId> GetEnumerator() => _entities.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    /// <summary>Named entries, looked up without regard to case and listed in key order.</summary>
    public class DBDictionary : DBObject, IEnumerable
    {
        private readonly SortedDictionary<string, ObjectId> _entries =
            new SortedDictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public int Count => Entries.Count();

        internal IEnumerable<DBDictionaryEntry> Entries =>
            _entries.Where(e => !e.Value.IsErased).Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList();

        public bool Contains(string key) => _entries.TryGetValue(key, out var id) && !id.IsErased;

        public ObjectId GetAt(string key) =>
            Contains(key) ? _entries[key] : throw new AcRx.Exception(AcRx.ErrorStatus.KeyNotFound, "eKeyNotFound: " + key);

        public ObjectId SetAt(string key, DBObject value)
        {
            if (_entries.TryGetValue(key, out var old) && old != value.ObjectId && !old.IsErased) old.Object.Erase();
            Put(key, value);
            return value.ObjectId;
        }

        internal void Put(string key, DBObject value)
        {
            Database.Register(value);
            value.OwnerId = ObjectId;
            _entries[key] = value.ObjectId;
        }

        public void Remove(string key)
        {
            if (!_entries.Remove(key)) throw new AcRx.Exception(AcRx.ErrorStatus.KeyNotFound, "eKeyNotFound: " + key);
        }


        internal string KeyOf(ObjectId id) => _entries.FirstOrDefault(e => e.Value == id).Key;
        internal void Rekey(ObjectId id, string newKey)
        {
            var key = KeyOf(id);
            if (key != null) _entries.Remove(key);
            _entries[newKey] = id;
        }
        internal void AddLoaded(string key, ObjectId id) => _entries[key] = id;
        internal void Forget(ObjectId id) { var key = KeyOf(id); if (key != null) _entries.Remove(key); }
        internal override IEnumerable<ObjectId> OwnedIds => base.OwnedIds.Concat(_entries.Values);

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer : IEnumerable, IDisposable
    {
        private readonly List<TypedValue> _values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { _values.AddRange(values); }
        public void Add(TypedValue value) => _values.Add(value);
        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public sealed class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
    }

    public abstract class Entity : DBObject
    {
        private Color _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        public ObjectId LayerId { get; set; }
        public string Layer
        {
            get => LayerId.Object is LayerTableRecord l ? l.Name : "0";
            set => LayerId = ((LayerTable)Database.LayerTableId.Object)[value];
        }
        public Color Color { get => _color; set => _color = value; }
        public int ColorIndex { get => _color.ColorIndex; set => _color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        public string Linetype { get; set; } = "ByLayer";
        public double LinetypeScale { get; set; } = 1.0;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public Transparency Transparency { get; set; }
        public bool Visible { get; set; } = true;

        public virtual Extents3d GeometricExtents =>
            throw new AcRx.Exception(AcRx.ErrorStatus.InvalidExtents, "eInvalidExtents");

        public void RecordGraphicsModified(bool setModified) { }

        /// <summary>
        /// Does nothing here; in AutoCAD it sets the entity's layer, colour, linetype and other
        /// properties to the database's current values. Here an unset layer becomes layer 0 only in
        /// AppendEntity.
        /// </summary>
        public void SetDatabaseDefaults() { }
    }

    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1,
        LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15,
        LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35,
        LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70,
        LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100, LineWeight106 = 106, LineWeight120 = 120,
        LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddExtents(Extents3d other)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, other.MinPoint.X), Math.Min(MinPoint.Y, other.MinPoint.Y), Math.Min(MinPoint.Z, other.MinPoint.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, other.MaxPoint.X), Math.Max(MaxPoint.Y, other.MaxPoint.Y), Math.Max(MaxPoint.Z, other.MaxPoint.Z));
        }

        internal static Extents3d Of(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0) throw new AcRx.Exception(AcRx.ErrorStatus.InvalidExtents, "eInvalidExtents");
            return new Extents3d(
                new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)));
        }
    }

    public struct Extents2d
    {
        public Extents2d(double minX, double minY, double maxX, double maxY)
            : this(new Point2d(minX, minY), new Point2d(maxX, maxY)) { }
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }

    public abstract class Curve : Entity
    {
        public virtual bool Closed { get; set; }
    }

    public sealed class Polyline : Curve
    {
        internal readonly List<(Point2d Point, double Bulge)> Vertices = new List<(Point2d, double)>();

        internal override string DxfName => "LWPOLYLINE";
        public int NumberOfVertices => Vertices.Count;
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        /// <summary>
        /// The start and end widths are dropped; AutoCAD keeps them per vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) =>
            Vertices.Insert(index, (point, bulge));

        public Point2d GetPoint2dAt(int index) => Vertices[index].Point;
        public double GetBulgeAt(int index) => Vertices[index].Bulge;

        /// <summary>
        /// Only the vertices count, so arc segments set by a bulge can reach past these extents,
        /// unlike AutoCAD's, which include the arcs; Normal is ignored too.
        /// </summary>
        public override Extents3d GeometricExtents => Extents3d.Of(Vertices.Select(v => new Point3d(v.Point.X, v.Point.Y, Elevation)));
    }

    public sealed class Circle : Curve
    {
        public Circle() { }
        /// <summary>
        /// The normal is dropped, so the circle always lies parallel to the XY plane, as its
        /// extents below assume; AutoCAD keeps the normal.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public override bool Closed { get => true; set { } }
        public override Extents3d GeometricExtents =>
            new Extents3d(new Point3d(Center.X - Radius, Center.Y - Radius, Center.Z), new Point3d(Center.X + Radius, Center.Y + Radius, Center.Z));
    }

    public sealed class Ellipse : Curve
    {
        public Ellipse() { }
        /// <summary>
        /// The normal and both angles are dropped, so every ellipse here is full and parallel to
        /// XY; AutoCAD keeps them and can hold an elliptical arc.
        /// </summary>
        public Ellipse(Point3d center, Vector3d normal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        {
            Center = center; MajorAxis = majorAxis; RadiusRatio = radiusRatio;
        }
        public Point3d Center { get; set; }
        public Vector3d MajorAxis { get; set; }
        public double RadiusRatio { get; set; }
        public override bool Closed { get => true; set { } }
        public override Extents3d GeometricExtents
        {
            get
            {
                double a = MajorAxis.Length, b = a * RadiusRatio, t = Math.Atan2(MajorAxis.Y, MajorAxis.X);
                double dx = Math.Sqrt(a * a * Math.Cos(t) * Math.Cos(t) + b * b * Math.Sin(t) * Math.Sin(t));
                double dy = Math.Sqrt(a * a * Math.Sin(t) * Math.Sin(t) + b * b * Math.Cos(t) * Math.Cos(t));
                return new Extents3d(new Point3d(Center.X - dx, Center.Y - dy, Center.Z), new Point3d(Center.X + dx, Center.Y + dy, Center.Z));
            }
        }
    }

    public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12 }

    public class DBText : Entity
    {
        internal override string DxfName => "TEXT";
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public string TextString { get; set; } = string.Empty;
        public ObjectId TextStyleId { get; set; }
        public AttachmentPoint Justify { get; set; } = AttachmentPoint.BaseLeft;

        /// <summary>
        /// The database is ignored: for any justification but BaseLeft, Position just takes
        /// AlignmentPoint, whereas AutoCAD computes Position from the text's size and style.
        /// </summary>
        public void AdjustAlignment(Database db)
        {
            if (Justify != AttachmentPoint.BaseLeft) Position = AlignmentPoint;
        }

        /// <summary>
        /// A rough box instead of measured glyphs: width is Height times 0.8 per character, at
        /// least one, so "ABCD" at 2.5 high spans 8; rotation and justification are ignored.
        /// </summary>
        public override Extents3d GeometricExtents =>
            new Extents3d(Position, new Point3d(Position.X + Height * 0.8 * Math.Max(1, TextString.Length), Position.Y + Height, Position.Z));
    }

    public sealed class AttributeDefinition : DBText
    {
        public AttributeDefinition() { }
        public AttributeDefinition(Point3d position, string text, string tag, string prompt, ObjectId style)
        {
            Position = position; TextString = text; Tag = tag; Prompt = prompt; TextStyleId = style;
        }
        internal override string DxfName => "ATTDEF";
        public string Tag { get; set; } = string.Empty;
        public string Prompt { get; set; } = string.Empty;
        public bool Constant { get; set; }
        public bool Invisible { get; set; }
    }

    public sealed class AttributeReference : DBText
    {
        internal override string DxfName => "ATTRIB";
        public string Tag { get; set; } = string.Empty;
        public bool Invisible { get; set; }

        /// <summary>
        /// Only the two points go through blockTransform; height and rotation are copied unchanged,
        /// so a scaled or rotated insert keeps the definition's values, whereas AutoCAD transforms
        /// the whole attribute.
        /// </summary>
        public void SetAttributeFromBlock(AttributeDefinition def, Matrix3d blockTransform)
        {
            Tag = def.Tag;
            TextString = def.TextString;
            Height = def.Height;
            Rotation = def.Rotation;
            TextStyleId = def.TextStyleId;
            Invisible = def.Invisible;
            LayerId = def.LayerId;
            Color = def.Color;
            Justify = def.Justify;
            Position = def.Position.TransformBy(blockTransform);
            AlignmentPoint = def.AlignmentPoint.TransformBy(blockTransform);
        }
    }

    public sealed class AttributeCollection : IEnumerable
    {
        private readonly BlockReference _owner;
        internal readonly List<ObjectId> Ids = new List<ObjectId>();

        internal AttributeCollection(BlockReference owner) { _owner = owner; }

        public int Count => Ids.Count(id => !id.IsErased);

        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            _owner.Database.Register(attribute);
            attribute.OwnerId = _owner.ObjectId;
            Ids.Add(attribute.ObjectId);
            return attribute.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Ids.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockReference : Entity
    {
        internal BlockReference() : this(Point3d.Origin, ObjectId.Null) { }

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            AttributeCollection = new AttributeCollection(this);
        }

        internal override string DxfName => "INSERT";
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1.0);
        public ObjectId BlockTableRecord { get; internal set; }
        /// <summary>
        /// Always false; in AutoCAD a dynamic block's reference reports true and
        /// DynamicBlockTableRecord gives the original definition, while here it just repeats
        /// BlockTableRecord.
        /// </summary>
        public bool IsDynamicBlock => false;
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        public AttributeCollection AttributeCollection { get; }
        public string Name => BlockTableRecord.Object is BlockTableRecord b ? b.Name : string.Empty;

        /// <summary>
        /// Only ScaleFactors.X is used, as a uniform scale, and the reference's normal is not
        /// applied; AutoCAD's BlockTransform uses all three factors.
        /// </summary>
        public Matrix3d BlockTransform
        {
            get
            {
                var origin = BlockTableRecord.Object is BlockTableRecord b ? b.Origin : Point3d.Origin;
                var s = ScaleFactors;
                var scale = Matrix3d.Scaling(s.X, Point3d.Origin);
                return Matrix3d.Displacement(Position - Point3d.Origin)
                    * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                    * scale
                    * Matrix3d.Displacement(Point3d.Origin - origin);
            }
        }

        internal override IEnumerable<ObjectId> OwnedIds => base.OwnedIds.Concat(AttributeCollection.Ids);

        public override Extents3d GeometricExtents
        {
            get
            {
                var def = (BlockTableRecord)BlockTableRecord.Object;
                var m = BlockTransform;
                var points = new List<Point3d>();
                foreach (ObjectId id in def)
                {
                    if (!(id.Object is Entity e) || e is AttributeDefinition) continue;
                    Extents3d ext;
                    try { ext = e.GeometricExtents; } catch (AcRx.Exception) { continue; }
                    var a = ext.MinPoint; var b = ext.MaxPoint;
                    points.Add(new Point3d(a.X, a.Y, a.Z).TransformBy(m));
                    points.Add(new Point3d(b.X, a.Y, a.Z).TransformBy(m));
                    points.Add(new Point3d(a.X, b.Y, a.Z).TransformBy(m));
                    points.Add(new Point3d(b.X, b.Y, b.Z).TransformBy(m));
                }
                return Extents3d.Of(points);
            }
        }
    }

    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }

    public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Outermost = 16 }

    public sealed class Hatch : Entity
    {
        internal readonly List<ObjectId> Loops = new List<ObjectId>();

        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Elevation { get; set; }
        public bool Associative { get; set; }
        public double PatternScale { get; set; } = 1.0;
        public string PatternName { get; private set; } = "SOLID";
        public HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;

        public void SetHatchPattern(HatchPatternType type, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new AcRx.Exception(AcRx.ErrorStatus.InvalidInput, "eInvalidInput");
            PatternType = type;
            PatternName = name.ToUpperInvariant();
        }

        /// <summary>
        /// The loop type is ignored and only the ids are kept, and EvaluateHatch below does
        /// nothing; AutoCAD builds boundary geometry from the objects and computes the pattern
        /// lines.
        /// </summary>
        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection ids)
        {
            foreach (ObjectId id in ids) Loops.Add(id);
        }

        public void EvaluateHatch(bool underEstimateNumLines) { }

        public override Extents3d GeometricExtents
        {
            get
            {
                var ext = ((Entity)Loops[0].Object).GeometricExtents;
                foreach (var id in Loops.Skip(1)) ext.AddExtents(((Entity)id.Object).GeometricExtents);
                return ext;
            }
        }
    }
}
