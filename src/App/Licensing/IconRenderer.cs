/*
 * Turns IconGeometry path data into frozen WPF DrawingImages and caches them per theme, key and
 * size. GetIcon checks the shared cache and, on a miss, calls Render. Render lays a transparent
 * square over the full size, and then the subclass's DrawIcon adds the strokes and fills using the
 * protected helpers. Path coordinates are scaled from their 16-unit square by sizeDip / 16.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;
using BatchLayoutGeneratorPro.Core.UI.Ribbon;

namespace App.Licensing
{
    internal abstract class IconRenderer : IIconProvider
    {
        public abstract IconTheme Theme { get; }

        /// <summary>
        /// Side of the square the path data is written for. At sizeDip 24 the scale is 1.5, so a
        /// coordinate of 14.5 lands at 21.75.
        /// </summary>
        private const double DrawSizeDip = 16d;
        /// <summary>
        /// Static, so all subclasses share it; Theme is part of the key to keep their images apart.
        /// Level is not part of the key because Render always uses the default geometry.
        /// </summary>
        private static readonly ConcurrentDictionary<(IconTheme Theme, IconKey Key, int Size), ImageSource> _cache
            = new ConcurrentDictionary<(IconTheme Theme, IconKey Key, int Size), ImageSource>();

        /// <summary>
        /// Under contention, GetOrAdd may run Render more than once for the same key, but only one
        /// result is stored and returned.
        /// </summary>
        public ImageSource GetIcon(IconKey key, int sizeDip)
            => _cache.GetOrAdd((Theme, key, sizeDip), t => Render(t.Key, t.Size));

        private ImageSource Render(IconKey key, int sizeDip)
        {
            var spec = IconGeometry.GetDefaultGeometry(key);
            var group = new DrawingGroup();
            // The transparent square sets the drawing's bounds to the full sizeDip box, so the
            // image keeps that size even when the paths stop short of the edges.
            group.Children.Add(new GeometryDrawing(
                Brushes.Transparent,
                null,
                new RectangleGeometry(new Rect(0, 0, sizeDip, sizeDip))));
            DrawIcon(group, spec, sizeDip / DrawSizeDip, sizeDip);
            // Freezing makes the group and image immutable and usable from other threads, which
            // matters because cached images are shared.
            group.Freeze();
            var image = new DrawingImage(group);
            image.Freeze();
            return image;
        }

        protected abstract void DrawIcon(DrawingGroup g, IconSpec spec, double unitScale, int sizeDip);

        protected static Geometry ParseGeometry(string pathData, double unitScale)
        {
            // Clone yields a modifiable copy, so Transform can be set before freezing.
            var g = Geometry.Parse(pathData).Clone();
            g.Transform = new ScaleTransform(unitScale, unitScale);
            g.Freeze();
            return g;
        }

        protected static SolidColorBrush CreateBrush(Color c, double opacity = 1d)
        {
            var b = new SolidColorBrush(c);
            b.Opacity = opacity;
            b.Freeze();
            return b;
        }

        protected static Pen CreatePen(Brush stroke, double thickness,
            PenLineCap cap = PenLineCap.Round, PenLineJoin join = PenLineJoin.Round)
        {
            var p = new Pen(stroke, thickness)
            {
                StartLineCap = cap,
                EndLineCap = cap,
                DashCap = cap,
                LineJoin = join
            };
            p.Freeze();
            return p;
        }

        protected static void AddPenPath(DrawingGroup g, string pathData, double unitScale, Pen pen)
        {
            // Null or empty slots, which IconSpec values often carry, add nothing to the group.
            if (string.IsNullOrEmpty(pathData)) return;
            g.Children.Add(new GeometryDrawing(null, pen, ParseGeometry(pathData, unitScale)));
        }

        protected static void AddBrushPath(DrawingGroup g, string pathData, double unitScale, Brush brush)
        {
            if (string.IsNullOrEmpty(pathData)) return;
            g.Children.Add(new GeometryDrawing(brush, null, ParseGeometry(pathData, unitScale)));
        }

        /// <summary>Ensures a stroke thickness after unit scaling stays crisp at small sizes.</summary>
        protected static double ClampStroke(double v) => Math.Max(1d, v);
    }
}
