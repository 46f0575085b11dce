// Stand-in for the CAD host's drawing files and deep cloning (not the real product): the
// drawing is written as plain text, one object a block of lines, and read back the same way.
// This is not DWG.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using AcRx = Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DrawingFile
    {
        private const string Magic = "STANDIN-DRAWING 1";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly HashSet<string> Skipped = new HashSet<string>
        {
            "ObjectId", "Handle", "Database", "OwnerId", "IsErased", "IsWriteEnabled", "IsDisposed",
            "ExtensionDictionary", "Layer", "ColorIndex", "CustomScale", "Data"
        };

        private static IEnumerable<PropertyInfo> Stored(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetSetMethod(true) != null && p.GetIndexParameters().Length == 0 && !Skipped.Contains(p.Name));

        // ---- writing ---------------------------------------------------------------------

        public static List<string> Write(Database db)
        {
            var lines = new List<string> { Magic };
            lines.Add("HEADER " + string.Join(" ", new[]
            {
                H(db.BlockTableId), H(db.LayerTableId), H(db.TextStyleTableId), H(db.LinetypeTableId),
                H(db.NamedObjectsDictionaryId), H(db.LayoutDictionaryId), H(db.CurrentLayoutId)
            }));
            foreach (var obj in db.AllObjects.Where(o => !Gone(o)).OrderBy(o => o.Handle.Value))
            {
                lines.Add($"OBJ {obj.Handle.Value} {obj.GetType().Name} {H(obj.OwnerId)} {H(obj.ExtensionDictionary)}");
                foreach (var p in Stored(obj.GetType()))
                    lines.Add("P " + p.Name + "=" + Encode(p.GetValue(obj)));
                foreach (var (list, value) in Lists(obj))
                    lines.Add("L " + list + "=" + value);
            }
            return lines;
        }

        /// <summary>Erased, or owned through its owners by an erased object (a deleted layout's paper space contents): not saved.</summary>
        private static bool Gone(DBObject obj)
        {
            for (var o = obj; o != null; o = o.OwnerId.Object)
                if (o.IsErased) return true;
            return false;
        }

        /// <summary>The ids that the live objects point at: a layer, a text style, a block, a hatch's boundary.</summary>
        internal static IEnumerable<ObjectId> Pointers(Database db) =>
            db.AllObjects.Where(o => !Gone(o)).SelectMany(o => Stored(o.GetType())
                .Where(p => p.PropertyType == typeof(ObjectId)).Select(p => (ObjectId)p.GetValue(o))
                .Concat(o is Hatch h ? h.Loops : Enumerable.Empty<ObjectId>()));

        private static string H(ObjectId id) => id.IsNull || id.IsErased ? "0" : id.Handle.Value.ToString(Inv);

        private static IEnumerable<(string, string)> Lists(DBObject obj)
        {
            switch (obj)
            {
                case SymbolTable t:
                    foreach (var id in t.Records.Where(i => !i.IsErased)) yield return ("R", H(id));
                    break;
                case BlockTableRecord b:
                    foreach (var id in b.Entities.Where(i => !i.IsErased)) yield return ("E", H(id));
                    break;
                case DBDictionary d:
                    foreach (var e in d.Entries) yield return ("D", H(e.Value) + " " + Escape(e.Key));
                    break;
                case Xrecord x when x.Data != null:
                    foreach (TypedValue v in x.Data) yield return ("T", v.TypeCode + " " + Encode(v.Value));
                    break;
                case Polyline pl:
                    foreach (var v in pl.Vertices) yield return ("V", Encode(v.Point) + " " + Encode(v.Bulge));
                    break;
                case BlockReference br:
                    foreach (var id in br.AttributeCollection.Ids.Where(i => !i.IsErased)) yield return ("A", H(id));
                    break;
                case Hatch h:
                    foreach (var id in h.Loops) yield return ("O", H(id));
                    break;
            }
        }

        private static string Encode(object value)
        {
            switch (value)
            {
                case null: return "~";
                case string s: return "\"" + Escape(s);
                case bool b: return b ? "1" : "0";
                case double d: return d.ToString("R", Inv);
                case Enum e: return Convert.ToInt64(e, Inv).ToString(Inv);
                case int i: return i.ToString(Inv);
                case short i: return i.ToString(Inv);
                case byte i: return i.ToString(Inv);
                case long i: return i.ToString(Inv);
                case ObjectId id: return "#" + H(id);
                case Point2d p: return J(p.X, p.Y);
                case Point3d p: return J(p.X, p.Y, p.Z);
                case Vector3d v: return J(v.X, v.Y, v.Z);
                case Scale3d s: return J(s.X, s.Y, s.Z);
                case Extents2d e: return J(e.MinPoint.X, e.MinPoint.Y, e.MaxPoint.X, e.MaxPoint.Y);
                // A color is stored only as its index and color method, so a true RGB or
                // color-book color is not kept, unlike a DWG, which saves the full color.
                case Color c: return J(c.ColorIndex, (int)c.ColorMethod);
                case Transparency t: return t.Alpha.ToString(Inv);
                case FontDescriptor f: return "\"" + Escape(f.TypeFace ?? string.Empty) + "|" + (f.Bold ? 1 : 0) + "|" + (f.Italic ? 1 : 0);
                default: throw new NotSupportedException("Cannot store " + value.GetType().Name);
            }
        }

        private static string J(params double[] values) => string.Join(",", values.Select(v => v.ToString("R", Inv)));

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        // ---- reading ---------------------------------------------------------------------

        public static void Read(Database db, string[] lines)
        {
            if (lines.Length < 2 || lines[0] != Magic)
                throw new AcRx.Exception(AcRx.ErrorStatus.InvalidInput, "Not a drawing file of this host.");
            var objects = new Dictionary<long, (DBObject Obj, long Owner, long XDict, List<string> Lines)>();
            (DBObject, long, long, List<string>) current = default;
            foreach (var line in lines.Skip(2))
            {
                if (line.StartsWith("OBJ ", StringComparison.Ordinal))
                {
                    var f = line.Split(' ');
                    var type = typeof(DBObject).Assembly.GetType("Autodesk.AutoCAD.DatabaseServices." + f[2], true);
                    var obj = (DBObject)Activator.CreateInstance(type, true);
                    current = (obj, long.Parse(f[3], Inv), long.Parse(f[4], Inv), new List<string>());
                    objects[long.Parse(f[1], Inv)] = current;
                    db.Register(obj, long.Parse(f[1], Inv));
                }
                else current.Item4.Add(line);
            }
            ObjectId Id(long h) => h == 0 || !objects.ContainsKey(h) ? ObjectId.Null : objects[h].Obj.ObjectId;
            ObjectId Ref(string s) => Id(long.Parse(s, Inv));

            foreach (var (obj, _, _, body) in objects.Values)
            {
                var props = Stored(obj.GetType()).ToDictionary(p => p.Name);
                foreach (var line in body.Where(l => l.StartsWith("P ", StringComparison.Ordinal)))
                {
                    int eq = line.IndexOf('=');
                    if (props.TryGetValue(line.Substring(2, eq - 2), out var p))
                        p.GetSetMethod(true).Invoke(obj, new[] { Decode(p.PropertyType, line.Substring(eq + 1), Ref) });
                }
            }
            foreach (var (obj, owner, xdict, body) in objects.Values)
            {
                obj.OwnerId = Id(owner);
                obj.ExtensionDictionary = Id(xdict);
                foreach (var line in body.Where(l => l.StartsWith("L ", StringComparison.Ordinal)))
                {
                    string value = line.Substring(4);
                    switch (line[2])
                    {
                        case 'R': ((SymbolTable)obj).AddLoaded(Ref(value)); break;
                        case 'E': ((BlockTableRecord)obj).AddLoaded(Ref(value)); break;
                        case 'A': ((BlockReference)obj).AttributeCollection.Ids.Add(Ref(value)); break;
                        case 'O': ((Hatch)obj).Loops.Add(Ref(value)); break;
                        case 'D':
                            int sp = value.IndexOf(' ');
                            ((DBDictionary)obj).AddLoaded(Unescape(value.Substring(sp + 1)), Ref(value.Substring(0, sp)));
                            break;
                        case 'V':
                            var parts = value.Split(' ');
                            var pt = (Point2d)Decode(typeof(Point2d), parts[0], Ref);
                            ((Polyline)obj).Vertices.Add((pt, double.Parse(parts[1], Inv)));
                            break;
                        case 'T':
                            var x = (Xrecord)obj;
                            int s2 = value.IndexOf(' ');
                            var raw = value.Substring(s2 + 1);
                            x.Data = x.Data ?? new ResultBuffer();
                            // An Xrecord value that was not a string is read back as its encoded
                            // text, so a number or point in the Data comes back as a string. A DWG
                            // round trip keeps each value's type.
                            x.Data.Add(new TypedValue(int.Parse(value.Substring(0, s2), Inv), raw.StartsWith("\"") ? (object)Unescape(raw.Substring(1)) : raw));
                            break;
                    }
                }
            }
            var h = lines[1].Split(' ').Skip(1).Select(s => Id(long.Parse(s, Inv))).ToArray();
            db.BlockTableId = h[0]; db.LayerTableId = h[1]; db.TextStyleTableId = h[2]; db.LinetypeTableId = h[3];
            db.NamedObjectsDictionaryId = h[4]; db.LayoutDictionaryId = h[5]; db.CurrentLayoutId = h[6];
        }

        private static object Decode(Type type, string s, Func<string, ObjectId> resolve)
        {
            if (s == "~") return null;
            double[] N() => s.Split(',').Select(v => double.Parse(v, Inv)).ToArray();
            if (type == typeof(string)) return Unescape(s.Substring(1));
            if (type == typeof(bool)) return s == "1";
            if (type == typeof(double)) return double.Parse(s, Inv);
            if (type.IsEnum) return Enum.ToObject(type, long.Parse(s, Inv));
            if (type == typeof(int)) return int.Parse(s, Inv);
            if (type == typeof(short)) return short.Parse(s, Inv);
            if (type == typeof(byte)) return byte.Parse(s, Inv);
            if (type == typeof(long)) return long.Parse(s, Inv);
            if (type == typeof(ObjectId)) return resolve(s.Substring(1));
            if (type == typeof(Point2d)) { var n = N(); return new Point2d(n[0], n[1]); }
            if (type == typeof(Point3d)) { var n = N(); return new Point3d(n[0], n[1], n[2]); }
            if (type == typeof(Vector3d)) { var n = N(); return new Vector3d(n[0], n[1], n[2]); }
            if (type == typeof(Scale3d)) { var n = N(); return new Scale3d(n[0], n[1], n[2]); }
            if (type == typeof(Extents2d)) { var n = N(); return new Extents2d(n[0], n[1], n[2], n[3]); }
            if (type == typeof(Color)) { var n = N(); return Color.FromColorIndex((ColorMethod)(int)n[1], (short)n[0]); }
            if (type == typeof(Transparency)) return new Transparency(byte.Parse(s, Inv));
            if (type == typeof(FontDescriptor))
            {
                var f = Unescape(s.Substring(1)).Split('|');
                // Only the typeface, bold and italic flags are read back; the character set and
                // the pitch and family are always 0 in this stub, while AutoCAD's FontDescriptor
                // keeps all five values.
                return new FontDescriptor(f[0], f[1] == "1", f[2] == "1", 0, 0);
            }
            throw new NotSupportedException("Cannot read " + type.Name);
        }

        // ---- copying ---------------------------------------------------------------------

        /// <summary>Copies an entity, with what it owns, inside its own database (not yet owned).</summary>
        public static DBObject Copy(DBObject source, Database db)
        {
            var cloner = new Cloner(source.Database, db, new IdMapping(), DuplicateRecordCloning.Ignore);
            return cloner.CopyUnowned(source);
        }

        public static void Clone(Database source, List<ObjectId> ids, ObjectId ownerId, IdMapping mapping, DuplicateRecordCloning cloning)
        {
            var cloner = new Cloner(source, ownerId.Database, mapping, cloning);
            foreach (var id in ids) cloner.ClonePrimary(id, ownerId);
        }

        private sealed class Cloner
        {
            private readonly Database _source;
            private readonly Database _target;
            private readonly IdMapping _map;
            private readonly DuplicateRecordCloning _cloning;
            private readonly Dictionary<ObjectId, ObjectId> _roots = new Dictionary<ObjectId, ObjectId>();

            public Cloner(Database source, Database target, IdMapping map, DuplicateRecordCloning cloning)
            {
                _source = source; _target = target; _map = map; _cloning = cloning;
                void Root(ObjectId s, ObjectId t) { if (!s.IsNull) _roots[s] = t; }
                Root(source.BlockTableId, target.BlockTableId);
                Root(source.LayerTableId, target.LayerTableId);
                Root(source.TextStyleTableId, target.TextStyleTableId);
                Root(source.LinetypeTableId, target.LinetypeTableId);
                Root(source.NamedObjectsDictionaryId, target.NamedObjectsDictionaryId);
                Root(source.LayoutDictionaryId, target.LayoutDictionaryId);
            }

            private bool SameDb => ReferenceEquals(_source, _target);

            public void ClonePrimary(ObjectId id, ObjectId ownerId)
            {
                var obj = id.Object;
                var owner = ownerId.Object;
                if (owner is DBDictionary dict && obj is Layout layout && dict.Contains(layout.LayoutName) && _cloning == DuplicateRecordCloning.Ignore)
                {
                    _map.Add(new IdPair(id, dict.GetAt(layout.LayoutName), false));
                    return;
                }
                var copy = Create(obj);
                _map.Add(new IdPair(id, copy.ObjectId, true));
                string key = obj is Layout l ? l.LayoutName : (obj.OwnerId.Object as DBDictionary)?.KeyOf(id) ?? "*A" + copy.Handle;
                Attach(copy, owner, key);
                Fill(obj, copy);
                if (copy is Layout newLayout && !SameDb)
                    newLayout.TabOrderRaw = _target.Layouts.Max(x => x.TabOrder) + 1;
            }

            public DBObject CopyUnowned(DBObject obj)
            {
                var copy = Create(obj);
                _map.Add(new IdPair(obj.ObjectId, copy.ObjectId, true));
                Fill(obj, copy);
                return copy;
            }

            private DBObject Create(DBObject obj)
            {
                var copy = (DBObject)Activator.CreateInstance(obj.GetType(), true);
                _target.Register(copy);
                return copy;
            }

            /// <summary>The target id for a source id, copying the object where the target lacks it.</summary>
            private ObjectId Map(ObjectId id)
            {
                if (id.IsNull) return id;
                if (_map.TryGet(id, out var mapped)) return mapped;
                if (_roots.TryGetValue(id, out var root)) return root;
                if (SameDb) return id;
                var obj = id.Object;
                if (obj == null) return ObjectId.Null;
                // Every duplicate-record mode other than Replace keeps the target's existing
                // record under the same name. MangleName and the other modes therefore act like
                // Ignore here, whereas AutoCAD's MangleName brings the incoming record in under a
                // changed name.
                if (obj is SymbolTableRecord rec && !(rec is BlockTableRecord b && b.IsLayout)
                    && Map(obj.OwnerId).Object is SymbolTable table && table.Has(rec.Name) && _cloning != DuplicateRecordCloning.Replace)
                {
                    var existing = table.Get(rec.Name);
                    _map.Add(new IdPair(id, existing, false));
                    return existing;
                }
                var copy = Create(obj);
                _map.Add(new IdPair(id, copy.ObjectId, true));
                var owner = Map(obj.OwnerId).Object;
                string key = (obj.OwnerId.Object as DBDictionary)?.KeyOf(id);
                Attach(copy, owner, key);
                Fill(obj, copy);
                return copy.ObjectId;
            }

            private ObjectId Owned(ObjectId childId, DBObject newOwner)
            {
                if (_map.TryGet(childId, out var mapped)) return mapped;
                var child = childId.Object;
                var copy = Create(child);
                _map.Add(new IdPair(childId, copy.ObjectId, true));
                copy.OwnerId = newOwner.ObjectId;
                Fill(child, copy);
                return copy.ObjectId;
            }

            private void Attach(DBObject copy, DBObject owner, string key)
            {
                switch (owner)
                {
                    case SymbolTable t: t.AddLoaded(copy.ObjectId); break;
                    case BlockTableRecord b: b.AddLoaded(copy.ObjectId); break;
                    case DBDictionary d: d.AddLoaded(key, copy.ObjectId); break;
                    case BlockReference br: br.AttributeCollection.Ids.Add(copy.ObjectId); break;
                }
                if (owner != null) copy.OwnerId = owner.ObjectId;
            }

            private void Fill(DBObject source, DBObject copy)
            {
                foreach (var p in Stored(source.GetType()))
                {
                    var value = p.GetValue(source);
                    if (value is ObjectId id) value = Map(id);
                    if (p.Name == "Name" && copy is SymbolTableRecord record) record.SetNameRaw((string)value);
                    else p.GetSetMethod(true).Invoke(copy, new[] { value });
                }
                if (copy is BlockTableRecord layoutBlock && ((BlockTableRecord)source).IsLayout)
                {
                    // Cloned layout blocks take the first free name counting from *Paper_Space1,
                    // so *Paper_Space0 is never used. AutoCAD numbers its extra paper space blocks
                    // from *Paper_Space0.
                    int n = 1;
                    while (_target.BlockTable.Has("*Paper_Space" + n)) n++;
                    layoutBlock.SetNameRaw("*Paper_Space" + n);
                }
                if (!source.ExtensionDictionary.IsNull) copy.ExtensionDictionary = Owned(source.ExtensionDictionary, copy);
                switch (source)
                {
                    case BlockTableRecord b:
                        foreach (var id in b.Entities.Where(i => !i.IsErased).ToList())
                            ((BlockTableRecord)copy).AddLoaded(Owned(id, copy));
                        break;
                    case DBDictionary d:
                        foreach (var e in d.Entries) ((DBDictionary)copy).AddLoaded(e.Key, Owned(e.Value, copy));
                        break;
                    case BlockReference br:
                        foreach (var id in br.AttributeCollection.Ids.Where(i => !i.IsErased).ToList())
                            ((BlockReference)copy).AttributeCollection.Ids.Add(Owned(id, copy));
                        break;
                    case Xrecord x when x.Data != null:
                        ((Xrecord)copy).Data = new ResultBuffer(x.Data.AsArray());
                        break;
                    case Polyline pl:
                        ((Polyline)copy).Vertices.AddRange(pl.Vertices);
                        break;
                    case Hatch h:
                        ((Hatch)copy).Loops.AddRange(h.Loops.Select(Map));
                        break;
                }
            }
        }
    }
}
