/*
 * Filters a selection down to block references whose definition name starts with ViewportPrefix,
 * then orders them. CollectViewports records each match's insertion point and original list
 * position, and SortViewports orders by that position or by rounded coordinates.
 */
namespace App.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.AutoCAD.DatabaseServices;

    public static class ViewportBlockSorter
    {
        public const string ViewportPrefix = "GR_VP_";

        /// <summary>
        /// Matching is case-insensitive, so a definition named "gr_vp_a" qualifies.
        /// </summary>
        public static bool IsViewportBlock(Transaction transaction, BlockReference reference)
        {
            // For dynamic blocks the dynamic block's own definition is checked rather than the
            // reference's block table record. The reference's record is used if that id is null.
            ObjectId recordId = reference.IsDynamicBlock ? reference.DynamicBlockTableRecord : reference.BlockTableRecord;
            if (recordId.IsNull)
            {
                recordId = reference.BlockTableRecord;
            }

            if (recordId.IsNull)
            {
                return false;
            }

            var record = transaction.GetObject(recordId, OpenMode.ForRead) as BlockTableRecord;
            return record != null && record.Name.StartsWith(ViewportPrefix, StringComparison.OrdinalIgnoreCase);
        }

        public static List<ViewportBlockInfo> CollectViewports(Database database, List<ObjectId> selectedIds)
        {
            var result = new List<ViewportBlockInfo>(selectedIds.Count);
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                // The index stored is the position in selectedIds, so skipped items leave gaps:
                // with [a, non-viewport b, c], a gets 0 and c gets 2.
                for (int i = 0; i < selectedIds.Count; i++)
                {
                    ObjectId id = selectedIds[i];
                    if (id.IsNull || id.IsErased)
                    {
                        continue;
                    }

                    // Catching AutoCAD errors per id means one unreadable object is skipped
                    // without aborting the rest.
                    try
                    {
                        var reference = transaction.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (reference != null && IsViewportBlock(transaction, reference))
                        {
                            result.Add(new ViewportBlockInfo(id, reference.Position, i));
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                    }
                }

                transaction.Commit();
            }

            return result;
        }

        public static List<ViewportBlockInfo> SortViewports(List<ViewportBlockInfo> viewports, string order)
        {
            // This comparison ignores case, but the switch cases below do not. So "lefttoright"
            // falls through to the default, which is also selection order.
            if (string.Equals(order, "SelectionOrder", StringComparison.OrdinalIgnoreCase))
            {
                return viewports.OrderBy(v => v.Index).ToList();
            }

            switch (order)
            {
                case "LeftToRight":
                    // Coordinates are rounded to four decimals so near-equal values tie. X values
                    // of 10.00001 and 10.00004 both become 10.0, and the tie falls to the
                    // secondary key, top first here. LINQ ordering is stable, so full ties keep
                    // collection order.
                    return viewports
                        .OrderBy(v => Math.Round(v.Position.X, 4))
                        .ThenByDescending(v => Math.Round(v.Position.Y, 4))
                        .ToList();
                case "RightToLeft":
                    return viewports
                        .OrderByDescending(v => Math.Round(v.Position.X, 4))
                        .ThenByDescending(v => Math.Round(v.Position.Y, 4))
                        .ToList();
                case "TopToBottom":
                    return viewports
                        .OrderByDescending(v => Math.Round(v.Position.Y, 4))
                        .ThenBy(v => Math.Round(v.Position.X, 4))
                        .ToList();
                case "BottomToTop":
                    return viewports
                        .OrderBy(v => Math.Round(v.Position.Y, 4))
                        .ThenBy(v => Math.Round(v.Position.X, 4))
                        .ToList();
                // Null or unrecognised order strings sort by selection index.
                default:
                    return viewports.OrderBy(v => v.Index).ToList();
            }
        }
    }
}
