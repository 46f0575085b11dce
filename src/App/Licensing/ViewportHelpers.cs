/*
 * Edits the viewport and sheet blocks of an AutoCAD drawing: it writes label text into block
 * attributes, rescales block references, rebuilds the hatch that fills a viewport block's
 * boundary, and restyles the outlines and attributes of blocks whose names carry the sheet or
 * viewport prefix. Viewport state lives in ViewportData, which LayoutStore loads and saves per
 * block reference. After a change, BuildViewportLabel rebuilds the label and SetRoleAttribute
 * writes it. Each public entry point opens and commits its own transaction, while the hatch and
 * text-style helpers work inside a transaction their caller owns. RefreshLayoutStyles and
 * UpdateAssemblyNames lock the document before writing and regenerate the display afterwards;
 * UpdateAssemblyNames does this only when the database belongs to an open document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using BatchLayoutGeneratorPro.Models;
using BatchLayoutGeneratorPro.Abstractions;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace App.Licensing;

/// <summary>
/// Helpers for manipulating the text & graphical content of viewport/sheet
/// blocks: updates to the role attribute, viewport block scale changes, and
/// style/geometry of the hatch inside the viewport block.
/// </summary>
public static partial class ViewportHelpers
{
    /// <summary>
    /// Tag of the attribute that carries the viewport label; it is compared without regard to case
    /// wherever it is matched.
    /// </summary>
    private const string AttrTagRole = "VPROLE";
    /// <summary>
    /// Name of the context collection in which the database's object context manager keeps its
    /// annotation scales.
    /// </summary>
    private const string AnnotationScalesCollectionName = "ACDB_ANNOTATIONSCALES";

    // Block and text style naming conventions.
    private const string MasterPrefix = "GR_Sheet_";
    /// <summary>
    /// Block definitions whose names start with this prefix, ignoring case, are treated as viewport
    /// blocks: RefreshLayoutStyles rebuilds their hatch, and UpdateAssemblyNames only looks at
    /// their references.
    /// </summary>
    private const string VpPrefix = "GR_VP_";
    /// <summary>
    /// RefreshLayoutStyles creates this text style on first use and then assigns it to every
    /// non-constant attribute definition of the prefixed blocks.
    /// </summary>
    private const string LabelStyleName = "GR_LabelStyle";

    /// <summary>
    /// Lists the drawing's annotation scales as PaperSize values built from each scale's name,
    /// paper units and drawing units. A null database, manager or collection gives an empty list
    /// rather than an exception, and contexts that are not AnnotationScale are skipped.
    /// </summary>
    public static List<PaperSize> GetAnnotationScales(Database db)
    {
        var list = new List<PaperSize>();
        if (db == null) return list;
        var manager = db.ObjectContextManager;
        if (manager == null) return list;
        var collection = manager.GetContextCollection(AnnotationScalesCollectionName);
        if (collection == null) return list;

        foreach (ObjectContext context in collection)
        {
            if (context is AnnotationScale scale)
                list.Add(new PaperSize(scale.Name, scale.PaperUnits, scale.DrawingUnits));
        }
        return list;
    }

    /// <summary>
    /// Writes the label into one block reference in its own committed transaction. The VPROLE
    /// attribute wins; if no attribute has that tag, the first readable attribute gets the text. An
    /// empty or whitespace label hides the attribute instead of leaving a blank entry, and a null
    /// label counts as empty. A reference without attributes, or an id that is not a block
    /// reference, is left as it is.
    /// </summary>
    public static void SetRoleAttribute(ObjectId viewportId, string roleText)
    {
        if (viewportId.IsNull || viewportId.IsErased) return;
        roleText ??= string.Empty;

        using (var trans = viewportId.Database.TransactionManager.StartTransaction())
        {
            if (trans.GetObject(viewportId, OpenMode.ForRead) is not BlockReference br) { trans.Commit(); return; }
            if (br.AttributeCollection.Count == 0)                                     { trans.Commit(); return; }

            // Prefer the attribute tagged VPROLE; otherwise fall back to the
            // block's first non-erased attribute.
            AttributeReference firstAttr = null;
            AttributeReference roleAttr  = null;
            foreach (ObjectId attrId in br.AttributeCollection)
            {
                if (attrId.IsErased) continue;
                // Attributes are opened for write during the search so the chosen one can be
                // edited without reopening it.
                if (trans.GetObject(attrId, OpenMode.ForWrite) is not AttributeReference ar) continue;

                firstAttr ??= ar;
                if (string.Equals(ar.Tag, AttrTagRole, StringComparison.OrdinalIgnoreCase))
                {
                    roleAttr = ar;
                    break;
                }
            }

            var target = roleAttr ?? firstAttr;
            if (target is not null)
            {
                target.TextString = roleText;
                target.Invisible  = string.IsNullOrWhiteSpace(roleText);
                target.RecordGraphicsModified(true);
            }
            trans.Commit();
        }
    }

    /// <summary>
    /// Sets a uniform X, Y and Z scale on the reference. It then re-applies each non-constant
    /// attribute definition to the reference attributes with the same tag through the new block
    /// transform, so attribute position and size follow the scaled block. Zero, negative, NaN and
    /// infinite factors are ignored and leave the reference untouched.
    /// </summary>
    public static void ApplyBlockScale(ObjectId viewportId, double scaleFactor)
    {
        if (viewportId.IsNull || viewportId.IsErased) return;
        if (scaleFactor <= 0.0 || double.IsNaN(scaleFactor) || double.IsInfinity(scaleFactor)) return;

        using (var trans = viewportId.Database.TransactionManager.StartTransaction())
        {
            if (trans.GetObject(viewportId, OpenMode.ForRead) is not BlockReference br) { trans.Commit(); return; }

            br.UpgradeOpen();
            br.ScaleFactors = new Scale3d(scaleFactor, scaleFactor, scaleFactor);

            // For a dynamic block, the attribute definitions are read from the dynamic definition
            // rather than from the anonymous record the reference may point to.
            var btrId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
            var btr   = (BlockTableRecord)trans.GetObject(btrId, OpenMode.ForRead);

            foreach (var defId in btr)
            {
                if (trans.GetObject(defId, OpenMode.ForRead) is not AttributeDefinition def) continue;
                if (def.Constant) continue;
                foreach (ObjectId refId in br.AttributeCollection)
                {
                    var refAtt = (AttributeReference)trans.GetObject(refId, OpenMode.ForWrite);
                    if (refAtt.Tag == def.Tag) refAtt.SetAttributeFromBlock(def, br.BlockTransform);
                }
            }
            br.RecordGraphicsModified(true);
            trans.Commit();
        }
    }

    /// <summary>
    /// Adds or removes the fill hatch inside the definition of the referenced viewport block,
    /// taking pattern, scale, colour and transparency from the global settings. Because it edits
    /// the shared block definition, every reference to that definition shows the change.
    /// </summary>
    public static void SetHatchVisibility(ObjectId viewportId, bool showHatching)
    {
        if (viewportId.IsNull || viewportId.IsErased) return;

        var settings = GlobalSettingsStore.Instance.Settings;

        using (var trans = viewportId.Database.TransactionManager.StartTransaction())
        {
            if (trans.GetObject(viewportId, OpenMode.ForRead) is not BlockReference br)
            {
                trans.Commit();
                return;
            }

            var btrId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
            var btr   = (BlockTableRecord)trans.GetObject(btrId, OpenMode.ForWrite);

            ObjectId existingHatchId = ObjectId.Null;
            ObjectId boundaryId      = ObjectId.Null;
            ObjectId boundaryLayerId = ObjectId.Null;

            // The scan keeps the last hatch it meets and the first polyline, circle or ellipse as
            // the boundary. It also keeps the boundary's layer, which the new hatch goes on.
            foreach (ObjectId entId in btr)
            {
                if (trans.GetObject(entId, OpenMode.ForRead) is not Entity ent) continue;

                if (ent is Hatch)
                {
                    existingHatchId = entId;
                }
                else if (boundaryId.IsNull &&
                         (ent is Polyline || ent is Circle || ent is Ellipse))
                {
                    boundaryId = entId;
                    boundaryLayerId = ent.LayerId;
                }
            }

            // Showing hatching erases any tracked hatch before creating a fresh one, so repeated
            // calls replace the hatch rather than stack copies. Without a boundary entity no new
            // hatch is made and the block stays unhatched.
            if (showHatching)
            {
                if (!existingHatchId.IsNull)
                {
                    var existing = (Entity)trans.GetObject(existingHatchId, OpenMode.ForWrite);
                    existing.Erase();
                }

                if (!boundaryId.IsNull)
                    CreateViewportHatch(trans, btr, boundaryId, boundaryLayerId, settings);
            }
            else
            {
                if (!existingHatchId.IsNull)
                {
                    var existing = (Entity)trans.GetObject(existingHatchId, OpenMode.ForWrite);
                    existing.Erase();
                }
            }

            // Marking the reference modified makes it redraw with the changed definition.
            br.RecordGraphicsModified(true);
            trans.Commit();
        }
    }

    /// <summary>
    /// Records the hatching flag in the stored mapping of every reference that shares a definition
    /// with the given viewports, then rewrites each label so a [HATCH] tag appears or disappears.
    /// It does not touch the hatch geometry itself. The database is taken from the first usable id.
    /// processedIds makes sure a reference reached through several viewports is handled only once.
    /// </summary>
    public static void ApplyHatchToViewports(
        IEnumerable<ObjectId> viewportIds,
        bool showHatching,
        GlobalSettings settings)
    {
        if (viewportIds is null || settings is null) return;

        Database db = null;
        foreach (var id in viewportIds)
        {
            if (!id.IsNull && !id.IsErased)
            {
                db = id.Database;
                break;
            }
        }

        if (db is null) return;

        var processedIds = new HashSet<ObjectId>();
        using (var trans = db.TransactionManager.StartTransaction())
        {
            foreach (var viewportId in viewportIds)
            {
                if (viewportId.IsNull || viewportId.IsErased) continue;
                if (trans.GetObject(viewportId, OpenMode.ForRead) is not BlockReference sourceRef) continue;

                var definitionId = sourceRef.IsDynamicBlock ? sourceRef.DynamicBlockTableRecord : sourceRef.BlockTableRecord;
                var btr = (BlockTableRecord)trans.GetObject(definitionId, OpenMode.ForRead);
                var allRefIds = btr.GetBlockReferenceIds(true, false);
                // A dynamic block reference whose properties were changed points at an anonymous
                // copy of the definition, so the references of that copy are visited as well.
                if (sourceRef.BlockTableRecord != definitionId)
                    foreach (ObjectId copyRefId in ((BlockTableRecord)trans.GetObject(sourceRef.BlockTableRecord, OpenMode.ForRead)).GetBlockReferenceIds(true, false))
                        allRefIds.Add(copyRefId);

                foreach (ObjectId refId in allRefIds)
                {
                    if (refId.IsNull || refId.IsErased) continue;
                    if (!processedIds.Add(refId)) continue;

                    ViewportData data;
                    // A mapping that fails to load or save, or that is missing, skips only that
                    // reference; the rest of the batch continues.
                    try { data = LayoutStore.LoadViewportMapping(refId); }
                    catch { continue; }
                    if (data == null) continue;

                    data.ShowHatching = showHatching;

                    try { LayoutStore.SaveViewportMapping(refId, data); }
                    catch { continue; }

                    var formattedLabel = ViewportHelpers.BuildViewportLabel(data, settings, db);
                    // SetRoleAttribute starts its own transaction, which nests inside the one open
                    // here.
                    SetRoleAttribute(refId, formattedLabel);
                }
            }

            trans.Commit();
        }
    }

    /// <summary>
    /// Builds a non-associative hatch inside ownerBtr, bounded by the single given entity and
    /// placed on the style layer when one is given. The hatch is appended to the block and the
    /// transaction first, then styled and given its loop. A blank pattern name becomes SOLID, and a
    /// name that SetHatchPattern rejects also falls back to SOLID. Returns the new id, or
    /// ObjectId.Null when no boundary is given. ownerBtr must be open for write.
    /// </summary>
    public static ObjectId CreateViewportHatch(
        Transaction trans,
        BlockTableRecord ownerBtr,
        ObjectId boundaryId,
        ObjectId styleLayerId,
        GlobalSettings settings)
    {
        if (boundaryId.IsNull) return ObjectId.Null;

        var hatch = new Hatch();
        hatch.SetDatabaseDefaults();

        hatch.Normal = Vector3d.ZAxis;
        hatch.Elevation = 0.0;
        if (!styleLayerId.IsNull) hatch.LayerId = styleLayerId;

        ownerBtr.AppendEntity(hatch);
        trans.AddNewlyCreatedDBObject(hatch, add: true);

        hatch.Associative = false;
        hatch.PatternScale = settings.HatchPatternScale;
        hatch.ColorIndex = settings.HatchColor;
        // The setting is converted from a percentage by ToTransparency.
        hatch.Transparency = ToTransparency(settings.HatchTransparency);

        var pattern = string.IsNullOrWhiteSpace(settings.HatchPattern)
            ? "SOLID"
            : settings.HatchPattern.Trim();

        try { hatch.SetHatchPattern(HatchPatternType.PreDefined, pattern); }
        catch { hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID"); }

        var boundaryIds = new ObjectIdCollection { boundaryId };
        hatch.AppendLoop(HatchLoopTypes.Default, boundaryIds);
        // Evaluation builds the fill geometry from the loop just appended.
        hatch.EvaluateHatch(true);
        hatch.RecordGraphicsModified(true);

        return hatch.ObjectId;
    }

    /// <summary>
    /// Rebuilds a viewport block's hatch with the current settings, but only when the definition
    /// already holds both a hatch and a boundary. A block whose hatching was turned off is
    /// therefore not given one again. Erased entities are skipped in the scan.
    /// </summary>
    private static void UpdateExistingHatch(
        Transaction trans,
        BlockTableRecord btr,
        GlobalSettings settings)
    {
        ObjectId existingHatchId = ObjectId.Null;
        ObjectId boundaryId      = ObjectId.Null;
        ObjectId boundaryLayerId = ObjectId.Null;

        foreach (ObjectId entId in btr)
        {
            if (entId.IsErased) continue;
            if (trans.GetObject(entId, OpenMode.ForRead) is not Entity ent) continue;
            if (ent is Hatch)
            {
                existingHatchId = entId;
                continue;
            }
            if (boundaryId.IsNull && (ent is Polyline || ent is Circle || ent is Ellipse))
            {
                boundaryId = entId;
                boundaryLayerId = ent.LayerId;
            }
        }

        if (existingHatchId.IsNull || boundaryId.IsNull) return;

        var existing = (Entity)trans.GetObject(existingHatchId, OpenMode.ForWrite);
        existing.Erase();
        CreateViewportHatch(trans, btr, boundaryId, boundaryLayerId, settings);
    }

    /// <summary>
    /// Reapplies the global style settings across the drawing. For each block definition with the
    /// sheet or viewport prefix, it sets colour, lineweight, linetype and linetype scale on the
    /// outline shapes, and height, colour and the label text style on non-constant attribute
    /// definitions. It rebuilds an existing hatch in viewport blocks, then copies the definition's
    /// attribute styling onto the attributes of every reference. Role attributes are refilled from
    /// each reference's stored mapping, and the editor regenerates after commit.
    /// </summary>
    public static void RefreshLayoutStyles(Document doc, GlobalSettings settings)
    {
        if (doc is null || settings is null) return;

        var db = doc.Database;
        using (doc.LockDocument())
        using (var trans = db.TransactionManager.StartTransaction())
        {
            var blockTable = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
            // The label style is created or updated once before the loop, so every attribute
            // definition below receives the same id.
            var labelStyleId = GetOrCreateTextStyle(db, trans, settings);

            foreach (ObjectId btrId in blockTable)
            {
                var btr  = (BlockTableRecord)trans.GetObject(btrId, OpenMode.ForRead);
                var name = btr.Name;

                bool isMaster = name.StartsWith(MasterPrefix, StringComparison.OrdinalIgnoreCase);
                bool isVp     = name.StartsWith(VpPrefix,     StringComparison.OrdinalIgnoreCase);
                if (!isMaster && !isVp) continue;

                short  color   = isMaster ? settings.MasterColor          : settings.VpColor;
                int    weight  = isMaster ? settings.MasterLineWeight     : settings.VpLineWeight;
                var    ltype   = isMaster ? settings.MasterLineType       : settings.VpLineType;
                var    ltscale = isMaster ? settings.MasterLineTypeScale  : settings.VpLineTypeScale;

                btr.UpgradeOpen();
                foreach (ObjectId entId in btr)
                {
                    var ent = trans.GetObject(entId, OpenMode.ForWrite);
                    switch (ent)
                    {
                        case Polyline:
                        case Circle:
                        case Ellipse:
                            {
                                var e = (Entity)ent;
                                e.ColorIndex = color;
                                SetLineWeightSafe(e, weight);
                                SetLinetypeSafe(e, db, trans, ltype, ltscale);
                                e.RecordGraphicsModified(true);
                                break;
                            }

                        case AttributeDefinition att when !att.Constant:
                            {
                                // A zero or negative text height in the settings leaves the
                                // current height in place.
                                if (settings.TextHeight > 0) att.Height = settings.TextHeight;
                                att.ColorIndex  = settings.TextColor;
                                att.TextStyleId = labelStyleId;
                                att.RecordGraphicsModified(true);
                                break;
                            }
                    }
                }

                if (isVp) UpdateExistingHatch(trans, btr, settings);

                foreach (ObjectId refId in btr.GetBlockReferenceIds(true, false))
                {
                    if (refId.IsNull || refId.IsErased) continue;
                    if (trans.GetObject(refId, OpenMode.ForWrite) is not BlockReference br) continue;

                    ViewportData vpData = null;
                    // A reference whose mapping cannot be loaded still gets its attribute styling;
                    // only its label text stays unchanged.
                    try { vpData = LayoutStore.LoadViewportMapping(refId); } catch { }

                    foreach (ObjectId arId in br.AttributeCollection)
                    {
                        if (arId.IsErased) continue;
                        if (trans.GetObject(arId, OpenMode.ForWrite) is not AttributeReference attRef) continue;

                        // Reference attributes are matched to definitions by tag, ignoring case.
                        // An attribute without a non-constant definition keeps its own style.
                        var tdef = GetAttributeDefinitionByTag(trans, btr, attRef.Tag);
                        if (tdef is null) continue;

                        attRef.Height = tdef.Height;
                        attRef.ColorIndex = tdef.ColorIndex;
                        attRef.TextStyleId = tdef.TextStyleId;

                        if (vpData != null && string.Equals(attRef.Tag, AttrTagRole, StringComparison.OrdinalIgnoreCase))
                        {
                            attRef.TextString = BuildViewportLabel(vpData, settings, db);
                        }

                        attRef.RecordGraphicsModified(true);
                    }
                    br.RecordGraphicsModified(true);
                }
            }

            trans.Commit();
        }

        doc.Editor.Regen();
    }

    /// <summary>
    /// Copies current assembly names into the stored mappings of viewport references in model space
    /// whose assembly id matches, then rewrites their labels. Null entries and empty ids are
    /// dropped, and for a duplicated id the first assembly wins. The key is the Guid's string form
    /// compared without case, so a stored id in upper case still matches. References whose stored
    /// name already equals the assembly name are left alone. Null arguments throw.
    /// </summary>
    public static void UpdateAssemblyNames(Database db, IEnumerable<LayoutAssembly> activeAssemblies)
    {
        if (db is null) throw new ArgumentNullException(nameof(db));
        if (activeAssemblies is null) throw new ArgumentNullException(nameof(activeAssemblies));

        var assemblyById = activeAssemblies
            .Where(a => a != null && a.AssemblyId != Guid.Empty)
            .GroupBy(a => a.AssemblyId.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        if (assemblyById.Count == 0) return;

        var settings = GlobalSettingsStore.Instance.Settings;

        // When the database belongs to an open document, the work runs under that document's lock
        // and the display is regenerated; otherwise the database is changed without either step.
        var doc = GetOpenDocumentForDatabase(db);
        if (doc != null)
        {
            using (doc.LockDocument())
            {
                EnumerateViewportReferencesInModelSpaceAndRefresh();
            }
            doc.Editor.Regen();
        }
        else
        {
            EnumerateViewportReferencesInModelSpaceAndRefresh();
        }

        void EnumerateViewportReferencesInModelSpaceAndRefresh()
        {
            using (var trans = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)trans.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db),
                    OpenMode.ForRead);

                // Only references placed directly in model space are visited, so references nested
                // in other blocks or placed on layouts are not renamed.
                foreach (ObjectId refId in space)
                {
                    if (refId.IsNull || refId.IsErased) continue;
                    if (trans.GetObject(refId, OpenMode.ForRead) is not BlockReference reference) continue;

                    var definitionId = reference.IsDynamicBlock
                        ? reference.DynamicBlockTableRecord
                        : reference.BlockTableRecord;
                    if (trans.GetObject(definitionId, OpenMode.ForRead) is not BlockTableRecord container)
                        continue;
                    if (!container.Name.StartsWith(VpPrefix, StringComparison.OrdinalIgnoreCase))
                        continue;

                    ViewportData data;
                    try { data = LayoutStore.LoadViewportMapping(refId); }
                    catch { continue; }
                    if (data == null) continue;
                    if (string.IsNullOrWhiteSpace(data.AssemblyId)) continue;
                    if (!assemblyById.TryGetValue(data.AssemblyId, out var assemblyMeta)) continue;
                    if (string.Equals(data.AssemblyName, assemblyMeta.Name, StringComparison.Ordinal)) continue;

                    data.AssemblyName = assemblyMeta.Name;

                    try { LayoutStore.SaveViewportMapping(refId, data); }
                    catch { continue; }

                    // Label failures are swallowed because the mapping has already been saved by
                    // this point.
                    try
                    {
                        var formattedLabel = ViewportHelpers.BuildViewportLabel(data, settings, db);
                        SetRoleAttribute(refId, formattedLabel);
                    }
                    catch
                    {
                    }
                }

                trans.Commit();
            }
        }
    }

    /// <summary>
    /// Returns the active document when it owns the database, otherwise the first open document
    /// that does, or null when no open document holds it.
    /// </summary>
    private static Autodesk.AutoCAD.ApplicationServices.Document GetOpenDocumentForDatabase(Database db)
    {
        var dm = AcadApp.DocumentManager;
        var active = HostServices.App.ActiveDocument;
        if (active?.Database == db) return active;

        foreach (Autodesk.AutoCAD.ApplicationServices.Document d in dm)
            if (d.Database == db) return d;

        return null;
    }

    /// <summary>
    /// Builds the attribute label from the mapping and the visibility switches in the settings.
    /// With ShowLabel off the label is empty, which SetRoleAttribute turns into a hidden attribute.
    /// The enabled parts are assembly name, page name (the page number when the name is blank),
    /// role text and scale, in that order. For example, with page 3, assembly Bridge, role Plan and
    /// only assembly and role shown, the result is "VP: Pg 3 | Bridge | Plan View" with
    /// ShowPageNumber and "Bridge - Plan View" without it. With no parts the result is "VP: Pg 3"
    /// or "VP".
    /// </summary>
    public static string BuildViewportLabel(ViewportData data, GlobalSettings settings, Database db)
    {
        if (!data.ShowLabel) return string.Empty;

        var roleText = FormatViewportRole(data);
        var parts = new List<string>(capacity: 4);

        if (settings.ShowAssemblyName && !string.IsNullOrWhiteSpace(data.AssemblyName))
            parts.Add(data.AssemblyName);

        if (settings.ShowPageName)
        {
            var pageLabel = !string.IsNullOrWhiteSpace(data.PageName) ? data.PageName : data.PageNumber.ToString(CultureInfo.InvariantCulture);
            parts.Add(pageLabel);
        }

        if (settings.ShowRole && !string.IsNullOrWhiteSpace(roleText))
            parts.Add(roleText);

        if (settings.ShowScale)
            parts.Add(FormatScaleValue(data.CustomScale, db));

        string baseLabel;
        if (settings.ShowPageNumber)
        {
            var joined = string.Join(" | ", parts);
            baseLabel = parts.Count > 0
                ? $"VP: Pg {data.PageNumber} | {joined}"
                : $"VP: Pg {data.PageNumber}";
        }
        else
        {
            baseLabel = parts.Count > 0
                ? string.Join(" - ", parts)
                : "VP";
        }

        if (settings.ShowRepeatTag && data.RepeatOnAllPages) baseLabel += " [REPEAT]";
        if (settings.ShowHatchTag && data.ShowHatching) baseLabel += " [HATCH]";

        return baseLabel;
    }

    /// <summary>
    /// None gives no text, so the role part is dropped. A Custom role uses its own label when one
    /// is set and the table entry otherwise. A role missing from the table falls back to its enum
    /// name.
    /// </summary>
    private static string FormatViewportRole(ViewportData data)
    {
        if (data.Role == ViewportRole.None) return string.Empty;
        if (data.Role == ViewportRole.Custom && !string.IsNullOrWhiteSpace(data.CustomRoleLabel)) return data.CustomRoleLabel;

        if (RoleLabels.TryGetValue(data.Role, out var text)) return text;
        return data.Role.ToString();
    }

    /// <summary>
    /// Display text for each role. The Custom entry is used only when a custom role has no label of
    /// its own.
    /// </summary>
    private static readonly IReadOnlyDictionary<ViewportRole, string> RoleLabels = new Dictionary<ViewportRole, string>
    {
        [ViewportRole.Plan]         = "Plan View",
        [ViewportRole.Profile]      = "Profile View",
        [ViewportRole.CrossSection] = "Cross Section",
        [ViewportRole.Keyplan]      = "Keyplan",
        [ViewportRole.Legend]       = "Legend",
        [ViewportRole.ProfileBand]  = "Profile Band",
        [ViewportRole.Detail]       = "Detail View",
        [ViewportRole.Custom]       = "Custom…",
    };

    /// <summary>
    /// Formats a scale ratio for the label; zero or negative means fit and gives "Fit". Otherwise
    /// the ratio is printed with up to six significant digits. If an annotation scale's
    /// paper-to-drawing ratio equals it within 1e-9, the scale's name goes in front: a scale with
    /// paper 1 and drawing 50 matches 0.02 and gives "name (0.02)". A scale named *VARIES*, or a
    /// failure reading the scales, leaves just the number.
    /// </summary>
    private static string FormatScaleValue(double scale, Database db)
    {
        if (scale <= 0.0) return "Fit";

        var ratioText = scale.ToString("G6", CultureInfo.InvariantCulture);
        try
        {
            var info = GetAnnotationScales(db)
                .FirstOrDefault(s => s.DrawingUnits != 0.0
                                  && Math.Abs(s.PaperUnits / s.DrawingUnits - scale) < 1e-9);
            if (info != null && info.Name != "*VARIES*")
                return info.Name + " (" + ratioText + ")";
        }
        catch
        {
        }
        return ratioText;
    }

    /// <summary>
    /// Finds the first non-constant attribute definition whose tag matches, ignoring case, and
    /// returns null when none does.
    /// </summary>
    private static AttributeDefinition GetAttributeDefinitionByTag(Transaction trans, BlockTableRecord btr, string tag)
    {
        foreach (ObjectId defId in btr)
        {
            if (trans.GetObject(defId, OpenMode.ForRead) is not AttributeDefinition def) continue;
            if (def.Constant) continue;
            if (string.Equals(def.Tag, tag, StringComparison.OrdinalIgnoreCase)) return def;
        }
        return null;
    }

    /// <summary>
    /// Opens the label text style for write, creating it when absent, and rewrites its font from
    /// the settings on every call, with Arial as the default face. A text size of zero leaves the
    /// height free, so each attribute's own height applies.
    /// </summary>
    private static ObjectId GetOrCreateTextStyle(Database db, Transaction trans, GlobalSettings settings)
    {
        var styleTable = (TextStyleTable)trans.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        TextStyleTableRecord styleRecord;
        ObjectId labelStyleId;

        if (styleTable.Has(LabelStyleName))
        {
            labelStyleId = styleTable[LabelStyleName];
            styleRecord  = (TextStyleTableRecord)trans.GetObject(labelStyleId, OpenMode.ForWrite);
        }
        else
        {
            styleTable.UpgradeOpen();
            styleRecord = new TextStyleTableRecord { Name = LabelStyleName };
            labelStyleId = styleTable.Add(styleRecord);
            trans.AddNewlyCreatedDBObject(styleRecord, true);
        }

        var fontName = string.IsNullOrWhiteSpace(settings.FontName) ? "Arial" : settings.FontName;
        styleRecord.Font = new FontDescriptor(fontName, settings.IsBold, settings.IsItalic, 0, 0);
        styleRecord.TextSize = 0.0;

        return labelStyleId;
    }

    /// <summary>
    /// Casts the setting straight to LineWeight; if the entity rejects the value, the exception is
    /// swallowed and the old weight stays.
    /// </summary>
    private static void SetLineWeightSafe(Entity ent, int weight)
    {
        try { ent.LineWeight = (LineWeight)weight; } catch { }
    }

    /// <summary>
    /// Any error while reading the linetype table or setting the values is swallowed. A zero or
    /// negative scale leaves the entity's linetype scale unchanged.
    /// </summary>
    internal static void SetLinetypeSafe(Entity ent, Database db, Transaction trans, string linetype, double scale)
    {
        // A linetype that the drawing does not hold is skipped, so the entity keeps its own.
        try
        {
            var linetypes = (LinetypeTable)trans.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            if (!string.IsNullOrEmpty(linetype) && linetypes.Has(linetype)) ent.Linetype = linetype;
            if (scale > 0) ent.LinetypeScale = scale;
        }
        catch { }
    }

    private static Transparency ToTransparency(byte opacity)
    {
        // The setting is a transparency percentage capped at 90, converted to an alpha where 255
        // is opaque. For example, 0 gives 255, 50 gives 127.5 rounded to even as 128, and 90 or
        // more gives 25.5 rounded to 26.
        var op = opacity <= 90 ? opacity : (byte)90;
        var alpha = (int)Math.Round(255.0 * (100 - op) / 100.0);
        if (alpha < 0) alpha = 0;
        if (alpha > 255) alpha = 255;
        return new Transparency((byte)alpha);
    }
}
