/*
 * Persists add-in data as text in AutoCAD xrecords: an assembly list in the drawing's named
 * objects dictionary, and viewport mappings and layout metadata in the extension dictionaries of a
 * boundary entity or a layout. Each save serializes through Guard first and returns false, without
 * touching the drawing, if that fails. It then creates the dictionary and xrecord when missing, or
 * overwrites the existing record. Each load reads the text, commits, then deserializes through
 * Guard, so bad stored data yields an empty list or null. Long text is split into several text
 * entries and joined again on read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using BatchLayoutGeneratorPro.Abstractions;
using BatchLayoutGeneratorPro.Models;

namespace App.Licensing
{
    public static class LayoutStore
    {
        public const string AssembliesKey = "GR_LayoutAssemblies";
        public const string ViewportMappingKey = "GR_ViewportMapping";
        public const string LayoutMetadataKey = "GR_LayoutMetadata";

        /// <summary>
        /// Longest piece stored in one text entry; longer strings become several entries, see
        /// ToResultBuffer.
        /// </summary>
        private const int ChunkSize = 2000;
        /// <summary>
        /// Process-wide flag set by the first failure and not cleared anywhere here. The
        /// command-line notice therefore appears at most once per session, while every failure is
        /// still logged.
        /// </summary>
        private static bool _failureNoticeShown;

        /// <summary>
        /// Runs work and returns its result; any exception is reported through ReportFailure and
        /// replaced by fallback. Only serialization and deserialization are wrapped, so exceptions
        /// from the transactions themselves still reach the caller.
        /// </summary>
        private static T Guard<T>(string action, string target, Func<T> work, T fallback)
        {
            try
            {
                return work();
            }
            catch (Exception ex)
            {
                ReportFailure(action, target, ex);
                return fallback;
            }
        }

        /// <summary>
        /// Writes a forced log line naming the action, the target, and the exception type and
        /// message.
        /// </summary>
        private static void ReportFailure(string action, string target, Exception ex)
        {
            DiagnosticsLog.LogForced(
                $"[xrecord] {action} FAILED for {target} ({ex.GetType().Name}: {ex.Message}) — "
                + "that item is skipped; the drawing is NOT modified.");
            if (_failureNoticeShown)
            {
                return;
            }

            _failureNoticeShown = true;
            // A failure while writing to the command line is swallowed so reporting never throws;
            // with no active document nothing is written.
            try
            {
                HostServices.App.ActiveDocument?.Editor.WriteMessage(
                    "\n[GR] Some Smart Block data could not be read or written and was skipped. "
                    + "Your drawing has not been changed. See the log named by GR_RibbonDiag.");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Throws ArgumentNullException for a null database or list. Returns false when
        /// serialization fails, leaving the drawing unchanged; otherwise writes the JSON under
        /// AssembliesKey in the named objects dictionary and returns true. An empty list is not
        /// special-cased.
        /// </summary>
        public static bool SaveAssemblies(Database db, List<LayoutAssembly> assemblies)
        {
            if (db == null)
            {
                throw new ArgumentNullException(nameof(db));
            }

            if (assemblies == null)
            {
                throw new ArgumentNullException(nameof(assemblies));
            }

            string json = Guard(
                "serialize assembly configuration",
                "the drawing's assembly list",
                () => LayoutAssembly.SerializeCollection(assemblies),
                (string)null);
            if (json == null)
            {
                return false;
            }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var namedObjects = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                Xrecord record;
                // An existing record is reused and overwritten; the dictionary is upgraded to
                // write only when a new entry must be added.
                if (namedObjects.Contains(AssembliesKey))
                {
                    record = (Xrecord)tr.GetObject(namedObjects.GetAt(AssembliesKey), OpenMode.ForWrite);
                }
                else
                {
                    namedObjects.UpgradeOpen();
                    record = new Xrecord();
                    namedObjects.SetAt(AssembliesKey, record);
                    // Registers the new record with the transaction so it is kept on commit along
                    // with its dictionary entry.
                    tr.AddNewlyCreatedDBObject(record, true);
                }

                WriteText(record, json);
                tr.Commit();
            }

            return true;
        }

        /// <summary>
        /// Returns an empty list both when no assemblies are stored and when the stored JSON cannot
        /// be deserialized, so the caller cannot tell the two apart. Throws for a null database.
        /// </summary>
        public static List<LayoutAssembly> LoadAssemblies(Database db)
        {
            if (db == null)
            {
                throw new ArgumentNullException(nameof(db));
            }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var namedObjects = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!namedObjects.Contains(AssembliesKey))
                {
                    tr.Commit();
                    return new List<LayoutAssembly>();
                }

                var record = (Xrecord)tr.GetObject(namedObjects.GetAt(AssembliesKey), OpenMode.ForRead);
                string json = ReadText(record);
                // The read-only transaction is committed before deserializing, since the json
                // string already holds the text and parsing needs no open objects.
                tr.Commit();
                return Guard(
                    "read assembly configuration",
                    "the drawing's assembly list",
                    () => LayoutAssembly.DeserializeCollection(json),
                    new List<LayoutAssembly>());
            }
        }

        /// <summary>
        /// Stores the mapping under ViewportMappingKey in the boundary object's extension
        /// dictionary, creating that dictionary when absent. Throws for null data and
        /// ArgumentException for a null or erased id; returns false only when serialization fails.
        /// </summary>
        public static bool SaveViewportMapping(ObjectId boundaryId, ViewportData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (boundaryId.IsNull || boundaryId.IsErased)
            {
                throw new ArgumentException(
                    "The supplied boundary ObjectId is null or erased.", nameof(boundaryId));
            }

            string json = Guard(
                "write viewport mapping",
                DescribeEntity(boundaryId),
                () => data.ToJson(),
                (string)null);
            if (json == null)
            {
                return false;
            }

            using (Transaction tr = boundaryId.Database.TransactionManager.StartTransaction())
            {
                DBObject owner = tr.GetObject(boundaryId, OpenMode.ForRead);
                // CreateExtensionDictionary needs the owner open for write, hence the upgrade;
                // afterwards the ExtensionDictionary id is set and can be opened.
                if (owner.ExtensionDictionary.IsNull)
                {
                    owner.UpgradeOpen();
                    owner.CreateExtensionDictionary();
                }

                // Opened for write at once, so a new entry can be added without a further upgrade.
                var extension = (DBDictionary)tr.GetObject(owner.ExtensionDictionary, OpenMode.ForWrite);
                Xrecord record;
                if (extension.Contains(ViewportMappingKey))
                {
                    record = (Xrecord)tr.GetObject(extension.GetAt(ViewportMappingKey), OpenMode.ForWrite);
                }
                else
                {
                    record = new Xrecord();
                    extension.SetAt(ViewportMappingKey, record);
                    tr.AddNewlyCreatedDBObject(record, true);
                }

                WriteText(record, json);
                tr.Commit();
            }

            return true;
        }

        /// <summary>
        /// Returns null for a null or erased id, a missing extension dictionary or entry, and
        /// unreadable JSON; unlike the save, it never throws for a bad id.
        /// </summary>
        public static ViewportData LoadViewportMapping(ObjectId boundaryId)
        {
            if (boundaryId.IsNull || boundaryId.IsErased)
            {
                return null;
            }

            using (Transaction tr = boundaryId.Database.TransactionManager.StartTransaction())
            {
                DBObject owner = tr.GetObject(boundaryId, OpenMode.ForRead);
                if (owner.ExtensionDictionary.IsNull)
                {
                    tr.Commit();
                    return null;
                }

                var extension = (DBDictionary)tr.GetObject(owner.ExtensionDictionary, OpenMode.ForRead);
                if (!extension.Contains(ViewportMappingKey))
                {
                    tr.Commit();
                    return null;
                }

                var record = (Xrecord)tr.GetObject(extension.GetAt(ViewportMappingKey), OpenMode.ForRead);
                string json = ReadText(record);
                tr.Commit();
                return Guard(
                    "read viewport mapping",
                    DescribeEntity(boundaryId),
                    () => ViewportData.FromJson(json),
                    (ViewportData)null);
            }
        }

        /// <summary>
        /// Returns true only when an entry existed and was removed; the extension dictionary itself
        /// stays in place even if it becomes empty.
        /// </summary>
        public static bool RemoveViewportMapping(ObjectId boundaryId)
        {
            if (boundaryId.IsNull || boundaryId.IsErased)
            {
                return false;
            }

            using (Transaction tr = boundaryId.Database.TransactionManager.StartTransaction())
            {
                DBObject owner = tr.GetObject(boundaryId, OpenMode.ForRead);
                if (owner.ExtensionDictionary.IsNull)
                {
                    tr.Commit();
                    return false;
                }

                var extension = (DBDictionary)tr.GetObject(owner.ExtensionDictionary, OpenMode.ForRead);
                if (!extension.Contains(ViewportMappingKey))
                {
                    tr.Commit();
                    return false;
                }

                // The dictionary was opened for read and must be upgraded before Remove.
                extension.UpgradeOpen();
                extension.Remove(ViewportMappingKey);
                tr.Commit();
                return true;
            }
        }

        /// <summary>
        /// Same write path as SaveViewportMapping, but on the layout object's extension dictionary
        /// under LayoutMetadataKey. Throws for a null layout or data; returns false only when
        /// serialization fails.
        /// </summary>
        public static bool SaveLayoutMetadata(Layout layout, LayoutMetadata data)
        {
            if (layout == null)
            {
                throw new ArgumentNullException(nameof(layout));
            }

            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            string json = Guard(
                "write layout metadata",
                DescribeLayout(layout),
                () => data.ToJson(),
                (string)null);
            if (json == null)
            {
                return false;
            }

            using (Transaction tr = layout.Database.TransactionManager.StartTransaction())
            {
                DBObject owner = tr.GetObject(layout.ObjectId, OpenMode.ForRead);
                if (owner.ExtensionDictionary.IsNull)
                {
                    owner.UpgradeOpen();
                    owner.CreateExtensionDictionary();
                }

                var extension = (DBDictionary)tr.GetObject(owner.ExtensionDictionary, OpenMode.ForWrite);
                Xrecord record;
                if (extension.Contains(LayoutMetadataKey))
                {
                    record = (Xrecord)tr.GetObject(extension.GetAt(LayoutMetadataKey), OpenMode.ForWrite);
                }
                else
                {
                    record = new Xrecord();
                    extension.SetAt(LayoutMetadataKey, record);
                    tr.AddNewlyCreatedDBObject(record, true);
                }

                WriteText(record, json);
                tr.Commit();
            }

            return true;
        }

        /// <summary>
        /// Throws for a null layout; returns null for an erased layout, a missing extension
        /// dictionary or entry, or metadata that fails to deserialize.
        /// </summary>
        public static LayoutMetadata LoadLayoutMetadata(Layout layout)
        {
            if (layout == null)
            {
                throw new ArgumentNullException(nameof(layout));
            }

            if (layout.IsErased)
            {
                return null;
            }

            using (Transaction tr = layout.Database.TransactionManager.StartTransaction())
            {
                DBObject owner = tr.GetObject(layout.ObjectId, OpenMode.ForRead);
                if (owner.ExtensionDictionary.IsNull)
                {
                    tr.Commit();
                    return null;
                }

                var extension = (DBDictionary)tr.GetObject(owner.ExtensionDictionary, OpenMode.ForRead);
                if (!extension.Contains(LayoutMetadataKey))
                {
                    tr.Commit();
                    return null;
                }

                var record = (Xrecord)tr.GetObject(extension.GetAt(LayoutMetadataKey), OpenMode.ForRead);
                string json = ReadText(record);
                tr.Commit();
                return Guard(
                    "read layout metadata",
                    DescribeLayout(layout),
                    () => LayoutMetadata.FromJson(json),
                    (LayoutMetadata)null);
            }
        }

        /// <summary>
        /// Builds the target text for failure messages from the object's handle. It falls back to a
        /// generic phrase if reading the handle throws, so building a message never fails.
        /// </summary>
        private static string DescribeEntity(ObjectId id)
        {
            try
            {
                return "entity " + id.Handle.ToString();
            }
            catch
            {
                return "an entity";
            }
        }

        /// <summary>
        /// Same as DescribeEntity, using the quoted layout name.
        /// </summary>
        private static string DescribeLayout(Layout layout)
        {
            try
            {
                return "layout '" + layout.LayoutName + "'";
            }
            catch
            {
                return "a layout";
            }
        }

        /// <summary>
        /// Stores the text in the record. The buffer is copied into the record, so this one is
        /// released at once.
        /// </summary>
        private static void WriteText(Xrecord record, string text)
        {
            using (ResultBuffer buffer = ToResultBuffer(text))
            {
                record.Data = buffer;
            }
        }

        /// <summary>
        /// The record's text. The getter hands out a new buffer each time, released once its text
        /// is read.
        /// </summary>
        private static string ReadText(Xrecord record)
        {
            using (ResultBuffer buffer = record.Data)
            {
                return ReadText(buffer);
            }
        }

        /// <summary>
        /// Turns text into a buffer of DxfCode.Text entries, storing null as an empty string, which
        /// gives one empty entry. Text of up to ChunkSize characters is one entry; longer text is
        /// cut in order, so 4500 characters become entries of 2000, 2000 and 500.
        /// </summary>
        private static ResultBuffer ToResultBuffer(string text)
        {
            if (text == null)
            {
                text = string.Empty;
            }

            var buffer = new ResultBuffer();
            if (text.Length <= ChunkSize)
            {
                buffer.Add(new TypedValue((int)DxfCode.Text, text));
                return buffer;
            }

            for (int offset = 0; offset < text.Length; offset += ChunkSize)
            {
                int length = Math.Min(ChunkSize, text.Length - offset);
                buffer.Add(new TypedValue((int)DxfCode.Text, text.Substring(offset, length)));
            }

            return buffer;
        }

        /// <summary>
        /// Joins, in order, every text-coded entry with a string value and skips any other entry,
        /// so single and chunked records read back the same text. A null buffer gives an empty
        /// string.
        /// </summary>
        private static string ReadText(ResultBuffer data)
        {
            if (data == null)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            foreach (TypedValue value in data)
            {
                if (value.TypeCode == (int)DxfCode.Text && value.Value is string chunk)
                {
                    builder.Append(chunk);
                }
            }

            return builder.ToString();
        }
    }
}
