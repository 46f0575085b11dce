// Stand-in for the CAD host's layouts and viewports (not the real product).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using AcRx = Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }

    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }

    public enum StandardScaleType { ScaleToFit = 0, CustomScale = 1, Scale1To1 = 16 }

    public class PlotSettings : DBObject
    {
        /// <summary>Media size in millimetres (landscape A3 by default).</summary>
        public Point2d PlotPaperSize { get; set; } = new Point2d(420.0, 297.0);
        public Extents2d PlotPaperMargins { get; set; } = new Extents2d(0, 0, 0, 0);
        public Point2d PlotOrigin { get; set; }
        public PlotRotation PlotRotation { get; set; } = PlotRotation.Degrees000;
        public PlotType PlotType { get; set; } = PlotType.Layout;
        public Extents2d PlotWindowArea { get; set; }
        public bool ModelType { get; internal set; }

        internal void CopyPlotSettingsFrom(PlotSettings other)
        {
            PlotPaperSize = other.PlotPaperSize;
            PlotPaperMargins = other.PlotPaperMargins;
            PlotOrigin = other.PlotOrigin;
            PlotRotation = other.PlotRotation;
            PlotType = other.PlotType;
            PlotWindowArea = other.PlotWindowArea;
        }
    }

    public sealed class Layout : PlotSettings
    {
        private string _name = string.Empty;
        private int _tabOrder;

        public string LayoutName
        {
            get => _name;
            set
            {
                CheckName(value);
                if (OwnerId.Object is DBDictionary dict)
                {
                    if (dict.Contains(value) && dict.GetAt(value) != ObjectId)
                        throw new AcRx.Exception(AcRx.ErrorStatus.DuplicateRecordName, "eDuplicateRecordName: " + value);
                    dict.Rekey(ObjectId, value);
                }
                _name = value;
            }
        }

        /// <summary>Setting a paper space layout's tab order moves the layouts between the old and new place.</summary>
        public int TabOrder
        {
            get => _tabOrder;
            set
            {
                if (Database != null && !ModelType && _tabOrder > 0)
                {
                    foreach (var other in Database.Layouts.Where(l => l != this && !l.ModelType))
                    {
                        if (value < _tabOrder && other._tabOrder >= value && other._tabOrder < _tabOrder) other._tabOrder++;
                        else if (value > _tabOrder && other._tabOrder <= value && other._tabOrder > _tabOrder) other._tabOrder--;
                    }
                }
                _tabOrder = value;
            }
        }

        internal int TabOrderRaw { set => _tabOrder = value; }

        public ObjectId BlockTableRecordId { get; internal set; }

        public ObjectIdCollection GetViewports()
        {
            var ids = new ObjectIdCollection();
            if (BlockTableRecordId.Object is BlockTableRecord btr)
                foreach (ObjectId id in btr)
                    if (id.Object is Viewport) ids.Add(id);
            return ids;
        }

        internal static void CheckName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name.IndexOfAny("<>/\\\":;?*|,=`".ToCharArray()) >= 0)
                throw new AcRx.Exception(AcRx.ErrorStatus.InvalidInput, "eInvalidInput: invalid layout name '" + name + "'");
        }

        /// <summary>A paper space layout gets its overall viewport (number 1) the first time it is shown.</summary>
        internal void EnsureOverallViewport()
        {
            if (ModelType || !(BlockTableRecordId.Object is BlockTableRecord btr)) return;
            if (btr.Cast<ObjectId>().Any(id => id.Object is Viewport)) return;
            var size = PlotPaperSize;
            bool rotated = PlotRotation == PlotRotation.Degrees090 || PlotRotation == PlotRotation.Degrees270;
            double w = rotated ? size.Y : size.X, h = rotated ? size.X : size.Y;
            btr.AppendEntity(new Viewport
            {
                CenterPoint = new Point3d(w / 2, h / 2, 0), Width = w, Height = h,
                ViewCenter = new Point2d(w / 2, h / 2), ViewHeight = h, On = true
            });
        }

        public override void Erase(bool erasing)
        {
            base.Erase(erasing);
            if (BlockTableRecordId.Object is BlockTableRecord btr) btr.Erase(erasing);
        }
    }

    public sealed class Viewport : Entity
    {
        private double _viewHeight = 1.0;

        public Point3d CenterPoint { get; set; }
        public double Width { get; set; } = 1.0;
        public double Height { get; set; } = 1.0;
        public Point2d ViewCenter { get; set; }
        public double ViewHeight { get => _viewHeight; set => _viewHeight = value; }
        public Point3d ViewTarget { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double TwistAngle { get; set; }
        public bool On { get; set; }
        public StandardScaleType StandardScale { get; set; } = StandardScaleType.CustomScale;
        public ObjectId NonRectClipEntityId { get; set; }

        /// <summary>Paper units per model unit: the viewport's height over its view height.</summary>
        public double CustomScale
        {
            get => _viewHeight == 0 ? 0 : Height / _viewHeight;
            set
            {
                if (value <= 0) throw new AcRx.Exception(AcRx.ErrorStatus.InvalidInput, "eInvalidInput");
                _viewHeight = Height / value;
                StandardScale = StandardScaleType.CustomScale;
            }
        }

        /// <summary>One-based position among the viewports of its layout; -1 outside a layout.</summary>
        public int Number
        {
            get
            {
                // Here the number is the viewport's position among the layout block's viewports,
                // whether or not it is on, while AutoCAD gives -1 for a viewport that is not
                // active.
                if (!(OwnerId.Object is BlockTableRecord btr) || !btr.IsLayout) return -1;
                int n = 0;
                foreach (ObjectId id in btr)
                    if (id.Object is Viewport vp)
                    {
                        n++;
                        if (vp == this) return n;
                    }
                return -1;
            }
        }

        public override Extents3d GeometricExtents =>
            new Extents3d(new Point3d(CenterPoint.X - Width / 2, CenterPoint.Y - Height / 2, 0), new Point3d(CenterPoint.X + Width / 2, CenterPoint.Y + Height / 2, 0));
    }
}
