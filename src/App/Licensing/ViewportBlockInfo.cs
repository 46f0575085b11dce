/*
 * Holds a selected block reference's id, its insertion point, and its position in the original
 * selection list, which selection-order sorting uses.
 */
namespace App.Licensing
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;

    public sealed class ViewportBlockInfo
    {
        public ViewportBlockInfo(ObjectId blockId, Point3d position, int index)
        {
            BlockId = blockId;
            Position = position;
            Index = index;
        }

        public ObjectId BlockId { get; }

        public Point3d Position { get; }

        public int Index { get; }
    }
}
