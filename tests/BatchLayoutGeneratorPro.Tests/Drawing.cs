using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace BatchLayoutGeneratorPro.Tests
{
    /// <summary>Reads a drawing back through the host API, as a user would look at it.</summary>
    internal static class Drawing
    {
        /// <summary>Layout names in tab order (Model first).</summary>
        public static List<string> Layouts(this Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                var names = dict.Cast<DBDictionaryEntry>()
                    .Select(e => (Layout)tr.GetObject(e.Value, OpenMode.ForRead))
                    .OrderBy(l => l.TabOrder)
                    .Select(l => l.LayoutName)
                    .ToList();
                tr.Commit();
                return names;
            }
        }
    }
}
